//------------------------------------------------------------------------------
// Strongly typed access to the Langs string resources (Langs.resx, Langs.zh-CN.resx, Langs.zh-TW.resx).
//------------------------------------------------------------------------------

namespace PrileNia.Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>The program's UI strings, in the culture of the calling thread unless <see cref="Culture"/> is set.</summary>
    public static class Langs
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("PrileNia.Resources.Langs", typeof(Langs).Assembly);

        public static CultureInfo Culture { get; set; }

        /// <summary>Looks up the localized string BIN.</summary>
        public static string BIN => ResourceManager.GetString("BIN", Culture);

        /// <summary>Looks up the localized string BINfile.</summary>
        public static string BINfile => ResourceManager.GetString("BINfile", Culture);

        /// <summary>Looks up the localized string CRLF.</summary>
        public static string CRLF => ResourceManager.GetString("CRLF", Culture);

        /// <summary>Looks up the localized string Colon.</summary>
        public static string Colon => ResourceManager.GetString("Colon", Culture);

        /// <summary>Looks up the localized string Comma.</summary>
        public static string Comma => ResourceManager.GetString("Comma", Culture);

        /// <summary>Looks up the localized string End.</summary>
        public static string End => ResourceManager.GetString("End", Culture);

        /// <summary>Looks up the localized string End0A.</summary>
        public static string End0A => ResourceManager.GetString("End0A", Culture);

        /// <summary>Looks up the localized string Lock.</summary>
        public static string Lock => ResourceManager.GetString("Lock", Culture);

        /// <summary>Looks up the localized string Reboot_Required.</summary>
        public static string Reboot_Required => ResourceManager.GetString("Reboot_Required", Culture);

        /// <summary>Looks up the localized string SPI.</summary>
        public static string SPI => ResourceManager.GetString("SPI", Culture);

        /// <summary>Looks up the localized string Save.</summary>
        public static string Save => ResourceManager.GetString("Save", Culture);

        /// <summary>Looks up the localized string Space.</summary>
        public static string Space => ResourceManager.GetString("Space", Culture);

        /// <summary>Looks up the localized string Start.</summary>
        public static string Start => ResourceManager.GetString("Start", Culture);

        /// <summary>Looks up the localized string Wait.</summary>
        public static string Wait => ResourceManager.GetString("Wait", Culture);

        /// <summary>Looks up the localized string _1P8_chip_note.</summary>
        public static string _1P8_chip_note => ResourceManager.GetString("_1P8_chip_note", Culture);

        /// <summary>Looks up the localized string _3P3_chip_note.</summary>
        public static string _3P3_chip_note => ResourceManager.GetString("_3P3_chip_note", Culture);

        /// <summary>Looks up the localized string add_file.</summary>
        public static string add_file => ResourceManager.GetString("add_file", Culture);

        /// <summary>Looks up the localized string addr_out_file.</summary>
        public static string addr_out_file => ResourceManager.GetString("addr_out_file", Culture);

        /// <summary>Looks up the localized string all_files.</summary>
        public static string all_files => ResourceManager.GetString("all_files", Culture);

        /// <summary>Looks up the localized string all_full_file.</summary>
        public static string all_full_file => ResourceManager.GetString("all_full_file", Culture);

        /// <summary>Looks up the localized string all_random_file.</summary>
        public static string all_random_file => ResourceManager.GetString("all_random_file", Culture);

        /// <summary>Looks up the localized string all_zero_file.</summary>
        public static string all_zero_file => ResourceManager.GetString("all_zero_file", Culture);

        /// <summary>Looks up the localized string auto.</summary>
        public static string auto => ResourceManager.GetString("auto", Culture);

        /// <summary>Looks up the localized string auto_ng.</summary>
        public static string auto_ng => ResourceManager.GetString("auto_ng", Culture);

        /// <summary>Looks up the localized string auto_ok.</summary>
        public static string auto_ok => ResourceManager.GetString("auto_ok", Culture);

        /// <summary>Looks up the localized string auto_set_error.</summary>
        public static string auto_set_error => ResourceManager.GetString("auto_set_error", Culture);

        /// <summary>Looks up the localized string bin_file.</summary>
        public static string bin_file => ResourceManager.GetString("bin_file", Culture);

        /// <summary>Looks up the localized string binfiles_lenth_different.</summary>
        public static string binfiles_lenth_different => ResourceManager.GetString("binfiles_lenth_different", Culture);

        /// <summary>Looks up the localized string blank_ng.</summary>
        public static string blank_ng => ResourceManager.GetString("blank_ng", Culture);

        /// <summary>Looks up the localized string block_erase.</summary>
        public static string block_erase => ResourceManager.GetString("block_erase", Culture);

        /// <summary>Looks up the localized string block_protect.</summary>
        public static string block_protect => ResourceManager.GetString("block_protect", Culture);

        /// <summary>Looks up the localized string bulk.</summary>
        public static string bulk => ResourceManager.GetString("bulk", Culture);

        /// <summary>Looks up the localized string bulk_need_detect.</summary>
        public static string bulk_need_detect => ResourceManager.GetString("bulk_need_detect", Culture);

        /// <summary>Looks up the localized string cannot_find_file.</summary>
        public static string cannot_find_file => ResourceManager.GetString("cannot_find_file", Culture);

        /// <summary>Looks up the localized string cannot_lock.</summary>
        public static string cannot_lock => ResourceManager.GetString("cannot_lock", Culture);

        /// <summary>Looks up the localized string cannot_open_browser.</summary>
        public static string cannot_open_browser => ResourceManager.GetString("cannot_open_browser", Culture);

        /// <summary>Looks up the localized string cap_file_note.</summary>
        public static string cap_file_note => ResourceManager.GetString("cap_file_note", Culture);

        /// <summary>Looks up the localized string changgui.</summary>
        public static string changgui => ResourceManager.GetString("changgui", Culture);

        /// <summary>Looks up the localized string check.</summary>
        public static string check => ResourceManager.GetString("check", Culture);

        /// <summary>Looks up the localized string check_blank.</summary>
        public static string check_blank => ResourceManager.GetString("check_blank", Culture);

        /// <summary>Looks up the localized string check_blank_ng.</summary>
        public static string check_blank_ng => ResourceManager.GetString("check_blank_ng", Culture);

        /// <summary>Looks up the localized string check_blank_ok.</summary>
        public static string check_blank_ok => ResourceManager.GetString("check_blank_ok", Culture);

        /// <summary>Looks up the localized string check_blank_start.</summary>
        public static string check_blank_start => ResourceManager.GetString("check_blank_start", Culture);

        /// <summary>Looks up the localized string check_new_fail.</summary>
        public static string check_new_fail => ResourceManager.GetString("check_new_fail", Culture);

        /// <summary>Looks up the localized string check_not_find.</summary>
        public static string check_not_find => ResourceManager.GetString("check_not_find", Culture);

        /// <summary>Looks up the localized string check_upgrade.</summary>
        public static string check_upgrade => ResourceManager.GetString("check_upgrade", Culture);

        /// <summary>Looks up the localized string chip.</summary>
        public static string chip => ResourceManager.GetString("chip", Culture);

        /// <summary>Looks up the localized string chip_base_addr.</summary>
        public static string chip_base_addr => ResourceManager.GetString("chip_base_addr", Culture);

        /// <summary>Looks up the localized string chip_base_addr_out_of_cap.</summary>
        public static string chip_base_addr_out_of_cap => ResourceManager.GetString("chip_base_addr_out_of_cap", Culture);

        /// <summary>Looks up the localized string chip_change_note.</summary>
        public static string chip_change_note => ResourceManager.GetString("chip_change_note", Culture);

        /// <summary>Looks up the localized string chip_erase.</summary>
        public static string chip_erase => ResourceManager.GetString("chip_erase", Culture);

        /// <summary>Looks up the localized string chip_no_sfdp.</summary>
        public static string chip_no_sfdp => ResourceManager.GetString("chip_no_sfdp", Culture);

        /// <summary>Looks up the localized string chip_no_uqid.</summary>
        public static string chip_no_uqid => ResourceManager.GetString("chip_no_uqid", Culture);

        /// <summary>Looks up the localized string chip_off.</summary>
        public static string chip_off => ResourceManager.GetString("chip_off", Culture);

        /// <summary>Looks up the localized string chip_on.</summary>
        public static string chip_on => ResourceManager.GetString("chip_on", Culture);

        /// <summary>Looks up the localized string clear_file_list.</summary>
        public static string clear_file_list => ResourceManager.GetString("clear_file_list", Culture);

        /// <summary>Looks up the localized string com_sleeprun.</summary>
        public static string com_sleeprun => ResourceManager.GetString("com_sleeprun", Culture);

        /// <summary>Looks up the localized string combine.</summary>
        public static string combine => ResourceManager.GetString("combine", Culture);

        /// <summary>Looks up the localized string combine_expansion_length.</summary>
        public static string combine_expansion_length => ResourceManager.GetString("combine_expansion_length", Culture);

        /// <summary>Looks up the localized string combine_file.</summary>
        public static string combine_file => ResourceManager.GetString("combine_file", Culture);

        /// <summary>Looks up the localized string combine_file_list.</summary>
        public static string combine_file_list => ResourceManager.GetString("combine_file_list", Culture);

        /// <summary>Looks up the localized string combine_mode.</summary>
        public static string combine_mode => ResourceManager.GetString("combine_mode", Culture);

        /// <summary>Looks up the localized string combine_mode_tips_direct.</summary>
        public static string combine_mode_tips_direct => ResourceManager.GetString("combine_mode_tips_direct", Culture);

        /// <summary>Looks up the localized string combine_mode_tips_expan.</summary>
        public static string combine_mode_tips_expan => ResourceManager.GetString("combine_mode_tips_expan", Culture);

        /// <summary>Looks up the localized string combine_success.</summary>
        public static string combine_success => ResourceManager.GetString("combine_success", Culture);

        /// <summary>Looks up the localized string compress_uqid.</summary>
        public static string compress_uqid => ResourceManager.GetString("compress_uqid", Culture);

        /// <summary>Looks up the localized string compress_uqid_note_in_encode_all.</summary>
        public static string compress_uqid_note_in_encode_all => ResourceManager.GetString("compress_uqid_note_in_encode_all", Culture);

        /// <summary>Looks up the localized string create.</summary>
        public static string create => ResourceManager.GetString("create", Culture);

        /// <summary>Looks up the localized string create_cache_file_fail.</summary>
        public static string create_cache_file_fail => ResourceManager.GetString("create_cache_file_fail", Culture);

        /// <summary>Looks up the localized string create_file.</summary>
        public static string create_file => ResourceManager.GetString("create_file", Culture);

        /// <summary>Looks up the localized string create_file_size.</summary>
        public static string create_file_size => ResourceManager.GetString("create_file_size", Culture);

        /// <summary>Looks up the localized string create_file_type.</summary>
        public static string create_file_type => ResourceManager.GetString("create_file_type", Culture);

        /// <summary>Looks up the localized string dev_busy.</summary>
        public static string dev_busy => ResourceManager.GetString("dev_busy", Culture);

        /// <summary>Looks up the localized string dev_cannot_open.</summary>
        public static string dev_cannot_open => ResourceManager.GetString("dev_cannot_open", Culture);

        /// <summary>Looks up the localized string dev_in_dfu.</summary>
        public static string dev_in_dfu => ResourceManager.GetString("dev_in_dfu", Culture);

        /// <summary>Looks up the localized string dev_inf_access_fail.</summary>
        public static string dev_inf_access_fail => ResourceManager.GetString("dev_inf_access_fail", Culture);

        /// <summary>Looks up the localized string dev_not_in_dfu.</summary>
        public static string dev_not_in_dfu => ResourceManager.GetString("dev_not_in_dfu", Culture);

        /// <summary>Looks up the localized string div_mode_address_tips.</summary>
        public static string div_mode_address_tips => ResourceManager.GetString("div_mode_address_tips", Culture);

        /// <summary>Looks up the localized string div_mode_avg_tips.</summary>
        public static string div_mode_avg_tips => ResourceManager.GetString("div_mode_avg_tips", Culture);

        /// <summary>Looks up the localized string div_mode_fix_tips.</summary>
        public static string div_mode_fix_tips => ResourceManager.GetString("div_mode_fix_tips", Culture);

        /// <summary>Looks up the localized string div_ok.</summary>
        public static string div_ok => ResourceManager.GetString("div_ok", Culture);

        /// <summary>Looks up the localized string divide.</summary>
        public static string divide => ResourceManager.GetString("divide", Culture);

        /// <summary>Looks up the localized string divide_count.</summary>
        public static string divide_count => ResourceManager.GetString("divide_count", Culture);

        /// <summary>Looks up the localized string divide_file.</summary>
        public static string divide_file => ResourceManager.GetString("divide_file", Culture);

        /// <summary>Looks up the localized string divide_fixed_size.</summary>
        public static string divide_fixed_size => ResourceManager.GetString("divide_fixed_size", Culture);

        /// <summary>Looks up the localized string divide_mode_address.</summary>
        public static string divide_mode_address => ResourceManager.GetString("divide_mode_address", Culture);

        /// <summary>Looks up the localized string divide_mode_avg.</summary>
        public static string divide_mode_avg => ResourceManager.GetString("divide_mode_avg", Culture);

        /// <summary>Looks up the localized string divide_mode_fix.</summary>
        public static string divide_mode_fix => ResourceManager.GetString("divide_mode_fix", Culture);

        /// <summary>Looks up the localized string divide_model.</summary>
        public static string divide_model => ResourceManager.GetString("divide_model", Culture);

        /// <summary>Looks up the localized string divide_start_address.</summary>
        public static string divide_start_address => ResourceManager.GetString("divide_start_address", Culture);

        /// <summary>Looks up the localized string download_new_firm.</summary>
        public static string download_new_firm => ResourceManager.GetString("download_new_firm", Culture);

        /// <summary>Looks up the localized string download_new_soft.</summary>
        public static string download_new_soft => ResourceManager.GetString("download_new_soft", Culture);

        /// <summary>Looks up the localized string eeprom_erase_to_ff.</summary>
        public static string eeprom_erase_to_ff => ResourceManager.GetString("eeprom_erase_to_ff", Culture);

        /// <summary>Looks up the localized string eeprom_no_need_erase.</summary>
        public static string eeprom_no_need_erase => ResourceManager.GetString("eeprom_no_need_erase", Culture);

        /// <summary>Looks up the localized string enable_qe.</summary>
        public static string enable_qe => ResourceManager.GetString("enable_qe", Culture);

        /// <summary>Looks up the localized string encode_all_by_addr.</summary>
        public static string encode_all_by_addr => ResourceManager.GetString("encode_all_by_addr", Culture);

        /// <summary>Looks up the localized string encode_all_by_uqid.</summary>
        public static string encode_all_by_uqid => ResourceManager.GetString("encode_all_by_uqid", Culture);

        /// <summary>Looks up the localized string encode_all_by_usr_key.</summary>
        public static string encode_all_by_usr_key => ResourceManager.GetString("encode_all_by_usr_key", Culture);

        /// <summary>Looks up the localized string encode_before.</summary>
        public static string encode_before => ResourceManager.GetString("encode_before", Culture);

        /// <summary>Looks up the localized string encode_by_usr_key.</summary>
        public static string encode_by_usr_key => ResourceManager.GetString("encode_by_usr_key", Culture);

        /// <summary>Looks up the localized string enter_dfu_note.</summary>
        public static string enter_dfu_note => ResourceManager.GetString("enter_dfu_note", Culture);

        /// <summary>Looks up the localized string erase.</summary>
        public static string erase => ResourceManager.GetString("erase", Culture);

        /// <summary>Looks up the localized string erase_area.</summary>
        public static string erase_area => ResourceManager.GetString("erase_area", Culture);

        /// <summary>Looks up the localized string erase_id_area.</summary>
        public static string erase_id_area => ResourceManager.GetString("erase_id_area", Culture);

        /// <summary>Looks up the localized string erase_ng.</summary>
        public static string erase_ng => ResourceManager.GetString("erase_ng", Culture);

        /// <summary>Looks up the localized string erase_ok.</summary>
        public static string erase_ok => ResourceManager.GetString("erase_ok", Culture);

        /// <summary>Looks up the localized string erase_one_word.</summary>
        public static string erase_one_word => ResourceManager.GetString("erase_one_word", Culture);

        /// <summary>Looks up the localized string erase_start.</summary>
        public static string erase_start => ResourceManager.GetString("erase_start", Culture);

        /// <summary>Looks up the localized string erase_uqid_area.</summary>
        public static string erase_uqid_area => ResourceManager.GetString("erase_uqid_area", Culture);

        /// <summary>Looks up the localized string erasing.</summary>
        public static string erasing => ResourceManager.GetString("erasing", Culture);

        /// <summary>Looks up the localized string exe_idpage.</summary>
        public static string exe_idpage => ResourceManager.GetString("exe_idpage", Culture);

        /// <summary>Looks up the localized string exe_otp.</summary>
        public static string exe_otp => ResourceManager.GetString("exe_otp", Culture);

        /// <summary>Looks up the localized string exe_spiidpage.</summary>
        public static string exe_spiidpage => ResourceManager.GetString("exe_spiidpage", Culture);

        /// <summary>Looks up the localized string execute.</summary>
        public static string execute => ResourceManager.GetString("execute", Culture);

        /// <summary>Looks up the localized string explorer.</summary>
        public static string explorer => ResourceManager.GetString("explorer", Culture);

        /// <summary>Looks up the localized string failed_restart.</summary>
        public static string failed_restart => ResourceManager.GetString("failed_restart", Culture);

        /// <summary>Looks up the localized string fatcorry_name.</summary>
        public static string fatcorry_name => ResourceManager.GetString("fatcorry_name", Culture);

        /// <summary>Looks up the localized string file.</summary>
        public static string @file => ResourceManager.GetString("file", Culture);

        /// <summary>Looks up the localized string file_area_larger_than_chip.</summary>
        public static string file_area_larger_than_chip => ResourceManager.GetString("file_area_larger_than_chip", Culture);

        /// <summary>Looks up the localized string file_base_addr.</summary>
        public static string file_base_addr => ResourceManager.GetString("file_base_addr", Culture);

        /// <summary>Looks up the localized string file_base_addr_out_of_cap.</summary>
        public static string file_base_addr_out_of_cap => ResourceManager.GetString("file_base_addr_out_of_cap", Culture);

        /// <summary>Looks up the localized string file_in_orig_dict.</summary>
        public static string file_in_orig_dict => ResourceManager.GetString("file_in_orig_dict", Culture);

        /// <summary>Looks up the localized string file_larger_idpage.</summary>
        public static string file_larger_idpage => ResourceManager.GetString("file_larger_idpage", Culture);

        /// <summary>Looks up the localized string file_larger_otp.</summary>
        public static string file_larger_otp => ResourceManager.GetString("file_larger_otp", Culture);

        /// <summary>Looks up the localized string file_larger_spiidpage.</summary>
        public static string file_larger_spiidpage => ResourceManager.GetString("file_larger_spiidpage", Culture);

        /// <summary>Looks up the localized string file_larger_than_chip.</summary>
        public static string file_larger_than_chip => ResourceManager.GetString("file_larger_than_chip", Culture);

        /// <summary>Looks up the localized string file_length.</summary>
        public static string file_length => ResourceManager.GetString("file_length", Culture);

        /// <summary>Looks up the localized string file_not_exist.</summary>
        public static string file_not_exist => ResourceManager.GetString("file_not_exist", Culture);

        /// <summary>Looks up the localized string file_path.</summary>
        public static string file_path => ResourceManager.GetString("file_path", Culture);

        /// <summary>Looks up the localized string file_too_small_to_div.</summary>
        public static string file_too_small_to_div => ResourceManager.GetString("file_too_small_to_div", Culture);

        /// <summary>Looks up the localized string file_type_cap.</summary>
        public static string file_type_cap => ResourceManager.GetString("file_type_cap", Culture);

        /// <summary>Looks up the localized string fill_id_fail.</summary>
        public static string fill_id_fail => ResourceManager.GetString("fill_id_fail", Culture);

        /// <summary>Looks up the localized string fill_ok.</summary>
        public static string fill_ok => ResourceManager.GetString("fill_ok", Culture);

        /// <summary>Looks up the localized string fill_out_of_chip.</summary>
        public static string fill_out_of_chip => ResourceManager.GetString("fill_out_of_chip", Culture);

        /// <summary>Looks up the localized string fill_uqid_fail.</summary>
        public static string fill_uqid_fail => ResourceManager.GetString("fill_uqid_fail", Culture);

        /// <summary>Looks up the localized string fill_uqid_out_of_cap.</summary>
        public static string fill_uqid_out_of_cap => ResourceManager.GetString("fill_uqid_out_of_cap", Culture);

        /// <summary>Looks up the localized string fill_uqid_verify_fail.</summary>
        public static string fill_uqid_verify_fail => ResourceManager.GetString("fill_uqid_verify_fail", Culture);

        /// <summary>Looks up the localized string filled_id.</summary>
        public static string filled_id => ResourceManager.GetString("filled_id", Culture);

        /// <summary>Looks up the localized string filled_uqid.</summary>
        public static string filled_uqid => ResourceManager.GetString("filled_uqid", Culture);

        /// <summary>Looks up the localized string fillid_verify_fail.</summary>
        public static string fillid_verify_fail => ResourceManager.GetString("fillid_verify_fail", Culture);

        /// <summary>Looks up the localized string final_key.</summary>
        public static string final_key => ResourceManager.GetString("final_key", Culture);

        /// <summary>Looks up the localized string find_eeprom.</summary>
        public static string find_eeprom => ResourceManager.GetString("find_eeprom", Culture);

        /// <summary>Looks up the localized string find_not_sup_flash.</summary>
        public static string find_not_sup_flash => ResourceManager.GetString("find_not_sup_flash", Culture);

        /// <summary>Looks up the localized string find_spieeprom.</summary>
        public static string find_spieeprom => ResourceManager.GetString("find_spieeprom", Culture);

        /// <summary>Looks up the localized string firmware_up_to_date.</summary>
        public static string firmware_up_to_date => ResourceManager.GetString("firmware_up_to_date", Culture);

        /// <summary>Looks up the localized string flash_inf_cannot_get.</summary>
        public static string flash_inf_cannot_get => ResourceManager.GetString("flash_inf_cannot_get", Culture);

        /// <summary>Looks up the localized string flash_version_not_cmp.</summary>
        public static string flash_version_not_cmp => ResourceManager.GetString("flash_version_not_cmp", Culture);

        /// <summary>Looks up the localized string generate_ok.</summary>
        public static string generate_ok => ResourceManager.GetString("generate_ok", Culture);

        /// <summary>Looks up the localized string get.</summary>
        public static string get => ResourceManager.GetString("get", Culture);

        /// <summary>Looks up the localized string get_failed.</summary>
        public static string get_failed => ResourceManager.GetString("get_failed", Culture);

        /// <summary>Looks up the localized string get_lock_status.</summary>
        public static string get_lock_status => ResourceManager.GetString("get_lock_status", Culture);

        /// <summary>Looks up the localized string get_lock_status_ng.</summary>
        public static string get_lock_status_ng => ResourceManager.GetString("get_lock_status_ng", Culture);

        /// <summary>Looks up the localized string get_lock_status_ok.</summary>
        public static string get_lock_status_ok => ResourceManager.GetString("get_lock_status_ok", Culture);

        /// <summary>Looks up the localized string get_sfdp_fail.</summary>
        public static string get_sfdp_fail => ResourceManager.GetString("get_sfdp_fail", Culture);

        /// <summary>Looks up the localized string get_uqid_fail.</summary>
        public static string get_uqid_fail => ResourceManager.GetString("get_uqid_fail", Culture);

        /// <summary>Looks up the localized string glb_protect.</summary>
        public static string glb_protect => ResourceManager.GetString("glb_protect", Culture);

        /// <summary>Looks up the localized string id_uqid_overlap.</summary>
        public static string id_uqid_overlap => ResourceManager.GetString("id_uqid_overlap", Culture);

        /// <summary>Looks up the localized string idpage_auto_cfg.</summary>
        public static string idpage_auto_cfg => ResourceManager.GetString("idpage_auto_cfg", Culture);

        /// <summary>Looks up the localized string idpage_cannot_relock.</summary>
        public static string idpage_cannot_relock => ResourceManager.GetString("idpage_cannot_relock", Culture);

        /// <summary>Looks up the localized string iiceeprom_inf_cannot_get.</summary>
        public static string iiceeprom_inf_cannot_get => ResourceManager.GetString("iiceeprom_inf_cannot_get", Culture);

        /// <summary>Looks up the localized string length.</summary>
        public static string length => ResourceManager.GetString("length", Culture);

        /// <summary>Looks up the localized string length_err.</summary>
        public static string length_err => ResourceManager.GetString("length_err", Culture);

        /// <summary>Looks up the localized string length_must_larger_file.</summary>
        public static string length_must_larger_file => ResourceManager.GetString("length_must_larger_file", Culture);

        /// <summary>Looks up the localized string lock_ng.</summary>
        public static string lock_ng => ResourceManager.GetString("lock_ng", Culture);

        /// <summary>Looks up the localized string lock_ok.</summary>
        public static string lock_ok => ResourceManager.GetString("lock_ok", Culture);

        /// <summary>Looks up the localized string locked.</summary>
        public static string locked => ResourceManager.GetString("locked", Culture);

        /// <summary>Looks up the localized string merge_otp.</summary>
        public static string merge_otp => ResourceManager.GetString("merge_otp", Culture);

        /// <summary>Looks up the localized string no_device.</summary>
        public static string no_device => ResourceManager.GetString("no_device", Culture);

        /// <summary>Looks up the localized string no_otp_sel.</summary>
        public static string no_otp_sel => ResourceManager.GetString("no_otp_sel", Culture);

        /// <summary>Looks up the localized string no_response.</summary>
        public static string no_response => ResourceManager.GetString("no_response", Culture);

        /// <summary>Looks up the localized string no_valid_data.</summary>
        public static string no_valid_data => ResourceManager.GetString("no_valid_data", Culture);

        /// <summary>Looks up the localized string no_write.</summary>
        public static string no_write => ResourceManager.GetString("no_write", Culture);

        /// <summary>Looks up the localized string none_sel_note.</summary>
        public static string none_sel_note => ResourceManager.GetString("none_sel_note", Culture);

        /// <summary>Looks up the localized string not_sup_Sec_bit.</summary>
        public static string not_sup_Sec_bit => ResourceManager.GetString("not_sup_Sec_bit", Culture);

        /// <summary>Looks up the localized string not_sup_TB_bit.</summary>
        public static string not_sup_TB_bit => ResourceManager.GetString("not_sup_TB_bit", Culture);

        /// <summary>Looks up the localized string not_sup_cmp_bit.</summary>
        public static string not_sup_cmp_bit => ResourceManager.GetString("not_sup_cmp_bit", Culture);

        /// <summary>Looks up the localized string not_sup_erase_32K.</summary>
        public static string not_sup_erase_32K => ResourceManager.GetString("not_sup_erase_32K", Culture);

        /// <summary>Looks up the localized string not_sup_erase_4K.</summary>
        public static string not_sup_erase_4K => ResourceManager.GetString("not_sup_erase_4K", Culture);

        /// <summary>Looks up the localized string not_sup_erase_64K.</summary>
        public static string not_sup_erase_64K => ResourceManager.GetString("not_sup_erase_64K", Culture);

        /// <summary>Looks up the localized string not_sup_glb_wp.</summary>
        public static string not_sup_glb_wp => ResourceManager.GetString("not_sup_glb_wp", Culture);

        /// <summary>Looks up the localized string not_sup_qe.</summary>
        public static string not_sup_qe => ResourceManager.GetString("not_sup_qe", Culture);

        /// <summary>Looks up the localized string not_sup_two.</summary>
        public static string not_sup_two => ResourceManager.GetString("not_sup_two", Culture);

        /// <summary>Looks up the localized string note.</summary>
        public static string note => ResourceManager.GetString("note", Culture);

        /// <summary>Looks up the localized string only_for_flash.</summary>
        public static string only_for_flash => ResourceManager.GetString("only_for_flash", Culture);

        /// <summary>Looks up the localized string order_concat.</summary>
        public static string order_concat => ResourceManager.GetString("order_concat", Culture);

        /// <summary>Looks up the localized string order_extend.</summary>
        public static string order_extend => ResourceManager.GetString("order_extend", Culture);

        /// <summary>Looks up the localized string otp_auto_cfg.</summary>
        public static string otp_auto_cfg => ResourceManager.GetString("otp_auto_cfg", Culture);

        /// <summary>Looks up the localized string otp_merge_mode.</summary>
        public static string otp_merge_mode => ResourceManager.GetString("otp_merge_mode", Culture);

        /// <summary>Looks up the localized string padding.</summary>
        public static string padding => ResourceManager.GetString("padding", Culture);

        /// <summary>Looks up the localized string padding_file.</summary>
        public static string padding_file => ResourceManager.GetString("padding_file", Culture);

        /// <summary>Looks up the localized string padding_file_size.</summary>
        public static string padding_file_size => ResourceManager.GetString("padding_file_size", Culture);

        /// <summary>Looks up the localized string para_error.</summary>
        public static string para_error => ResourceManager.GetString("para_error", Culture);

        /// <summary>Looks up the localized string para_small_than_file.</summary>
        public static string para_small_than_file => ResourceManager.GetString("para_small_than_file", Culture);

        /// <summary>Looks up the localized string player_getted.</summary>
        public static string player_getted => ResourceManager.GetString("player_getted", Culture);

        /// <summary>Looks up the localized string please_select_target_bin.</summary>
        public static string please_select_target_bin => ResourceManager.GetString("please_select_target_bin", Culture);

        /// <summary>Looks up the localized string please_select_validate_file.</summary>
        public static string please_select_validate_file => ResourceManager.GetString("please_select_validate_file", Culture);

        /// <summary>Looks up the localized string pls_open_bin_file.</summary>
        public static string pls_open_bin_file => ResourceManager.GetString("pls_open_bin_file", Culture);

        /// <summary>Looks up the localized string pls_open_org_bin_file.</summary>
        public static string pls_open_org_bin_file => ResourceManager.GetString("pls_open_org_bin_file", Culture);

        /// <summary>Looks up the localized string pls_sel_auto_option.</summary>
        public static string pls_sel_auto_option => ResourceManager.GetString("pls_sel_auto_option", Culture);

        /// <summary>Looks up the localized string pls_sel_chip.</summary>
        public static string pls_sel_chip => ResourceManager.GetString("pls_sel_chip", Culture);

        /// <summary>Looks up the localized string pls_sel_otp_auto_para.</summary>
        public static string pls_sel_otp_auto_para => ResourceManager.GetString("pls_sel_otp_auto_para", Culture);

        /// <summary>Looks up the localized string pls_selete_cfg_bin.</summary>
        public static string pls_selete_cfg_bin => ResourceManager.GetString("pls_selete_cfg_bin", Culture);

        /// <summary>Looks up the localized string pls_selete_target_bin.</summary>
        public static string pls_selete_target_bin => ResourceManager.GetString("pls_selete_target_bin", Culture);

        /// <summary>Looks up the localized string pls_selete_xml.</summary>
        public static string pls_selete_xml => ResourceManager.GetString("pls_selete_xml", Culture);

        /// <summary>Looks up the localized string post_deal_ng.</summary>
        public static string post_deal_ng => ResourceManager.GetString("post_deal_ng", Culture);

        /// <summary>Looks up the localized string post_deal_ok.</summary>
        public static string post_deal_ok => ResourceManager.GetString("post_deal_ok", Culture);

        /// <summary>Looks up the localized string post_process.</summary>
        public static string post_process => ResourceManager.GetString("post_process", Culture);

        /// <summary>Looks up the localized string pre_deal.</summary>
        public static string pre_deal => ResourceManager.GetString("pre_deal", Culture);

        /// <summary>Looks up the localized string pre_deal_ng.</summary>
        public static string pre_deal_ng => ResourceManager.GetString("pre_deal_ng", Culture);

        /// <summary>Looks up the localized string pre_deal_ok.</summary>
        public static string pre_deal_ok => ResourceManager.GetString("pre_deal_ok", Culture);

        /// <summary>Looks up the localized string professional.</summary>
        public static string professional => ResourceManager.GetString("professional", Culture);

        /// <summary>Looks up the localized string qe_remove_remind.</summary>
        public static string qe_remove_remind => ResourceManager.GetString("qe_remove_remind", Culture);

        /// <summary>Looks up the localized string read.</summary>
        public static string read => ResourceManager.GetString("read", Culture);

        /// <summary>Looks up the localized string read_data_fail.</summary>
        public static string read_data_fail => ResourceManager.GetString("read_data_fail", Culture);

        /// <summary>Looks up the localized string read_ng.</summary>
        public static string read_ng => ResourceManager.GetString("read_ng", Culture);

        /// <summary>Looks up the localized string read_ok.</summary>
        public static string read_ok => ResourceManager.GetString("read_ok", Culture);

        /// <summary>Looks up the localized string read_start.</summary>
        public static string read_start => ResourceManager.GetString("read_start", Culture);

        /// <summary>Looks up the localized string read_wp_reg.</summary>
        public static string read_wp_reg => ResourceManager.GetString("read_wp_reg", Culture);

        /// <summary>Looks up the localized string remove_qe.</summary>
        public static string remove_qe => ResourceManager.GetString("remove_qe", Culture);

        /// <summary>Looks up the localized string remove_write_protection.</summary>
        public static string remove_write_protection => ResourceManager.GetString("remove_write_protection", Culture);

        /// <summary>Looks up the localized string restart_note.</summary>
        public static string restart_note => ResourceManager.GetString("restart_note", Culture);

        /// <summary>Looks up the localized string save.</summary>
        public static string save => ResourceManager.GetString("save", Culture);

        /// <summary>Looks up the localized string save_file.</summary>
        public static string save_file => ResourceManager.GetString("save_file", Culture);

        /// <summary>Looks up the localized string save_file_fail.</summary>
        public static string save_file_fail => ResourceManager.GetString("save_file_fail", Culture);

        /// <summary>Looks up the localized string saveas.</summary>
        public static string saveas => ResourceManager.GetString("saveas", Culture);

        /// <summary>Looks up the localized string sector_erase.</summary>
        public static string sector_erase => ResourceManager.GetString("sector_erase", Culture);

        /// <summary>Looks up the localized string sel_save_path.</summary>
        public static string sel_save_path => ResourceManager.GetString("sel_save_path", Culture);

        /// <summary>Looks up the localized string select_combine_files.</summary>
        public static string select_combine_files => ResourceManager.GetString("select_combine_files", Culture);

        /// <summary>Looks up the localized string small_block_erase.</summary>
        public static string small_block_erase => ResourceManager.GetString("small_block_erase", Culture);

        /// <summary>Looks up the localized string spi_eeprom.</summary>
        public static string spi_eeprom => ResourceManager.GetString("spi_eeprom", Culture);

        /// <summary>Looks up the localized string spi_flash.</summary>
        public static string spi_flash => ResourceManager.GetString("spi_flash", Culture);

        /// <summary>Looks up the localized string spi_flash_note.</summary>
        public static string spi_flash_note => ResourceManager.GetString("spi_flash_note", Culture);

        /// <summary>Looks up the localized string spi_idpage_auto_cfg.</summary>
        public static string spi_idpage_auto_cfg => ResourceManager.GetString("spi_idpage_auto_cfg", Culture);

        /// <summary>Looks up the localized string spieeprom_inf_cannot_get.</summary>
        public static string spieeprom_inf_cannot_get => ResourceManager.GetString("spieeprom_inf_cannot_get", Culture);

        /// <summary>Looks up the localized string spinor_program_rerun.</summary>
        public static string spinor_program_rerun => ResourceManager.GetString("spinor_program_rerun", Culture);

        /// <summary>Looks up the localized string start_upgrade.</summary>
        public static string start_upgrade => ResourceManager.GetString("start_upgrade", Culture);

        /// <summary>Looks up the localized string stop_manually.</summary>
        public static string stop_manually => ResourceManager.GetString("stop_manually", Culture);

        /// <summary>Looks up the localized string sub_time_cost.</summary>
        public static string sub_time_cost => ResourceManager.GetString("sub_time_cost", Culture);

        /// <summary>Looks up the localized string total_failtime.</summary>
        public static string total_failtime => ResourceManager.GetString("total_failtime", Culture);

        /// <summary>Looks up the localized string two.</summary>
        public static string two => ResourceManager.GetString("two", Culture);

        /// <summary>Looks up the localized string uncheck.</summary>
        public static string uncheck => ResourceManager.GetString("uncheck", Culture);

        /// <summary>Looks up the localized string unknown.</summary>
        public static string unknown => ResourceManager.GetString("unknown", Culture);

        /// <summary>Looks up the localized string unlocked.</summary>
        public static string unlocked => ResourceManager.GetString("unlocked", Culture);

        /// <summary>Looks up the localized string update_files_list.</summary>
        public static string update_files_list => ResourceManager.GetString("update_files_list", Culture);

        /// <summary>Looks up the localized string upgrade.</summary>
        public static string upgrade => ResourceManager.GetString("upgrade", Culture);

        /// <summary>Looks up the localized string upgrade_fail.</summary>
        public static string upgrade_fail => ResourceManager.GetString("upgrade_fail", Culture);

        /// <summary>Looks up the localized string upgrade_ok.</summary>
        public static string upgrade_ok => ResourceManager.GetString("upgrade_ok", Culture);

        /// <summary>Looks up the localized string uqid_encode_too_more_note.</summary>
        public static string uqid_encode_too_more_note => ResourceManager.GetString("uqid_encode_too_more_note", Culture);

        /// <summary>Looks up the localized string verified_id.</summary>
        public static string verified_id => ResourceManager.GetString("verified_id", Culture);

        /// <summary>Looks up the localized string verified_uqid.</summary>
        public static string verified_uqid => ResourceManager.GetString("verified_uqid", Culture);

        /// <summary>Looks up the localized string verify.</summary>
        public static string verify => ResourceManager.GetString("verify", Culture);

        /// <summary>Looks up the localized string verify_ng.</summary>
        public static string verify_ng => ResourceManager.GetString("verify_ng", Culture);

        /// <summary>Looks up the localized string verify_ok.</summary>
        public static string verify_ok => ResourceManager.GetString("verify_ok", Culture);

        /// <summary>Looks up the localized string verify_one_word.</summary>
        public static string verify_one_word => ResourceManager.GetString("verify_one_word", Culture);

        /// <summary>Looks up the localized string verify_start.</summary>
        public static string verify_start => ResourceManager.GetString("verify_start", Culture);

        /// <summary>Looks up the localized string version_0.</summary>
        public static string version_0 => ResourceManager.GetString("version_0", Culture);

        /// <summary>Looks up the localized string wait_chip_off.</summary>
        public static string wait_chip_off => ResourceManager.GetString("wait_chip_off", Culture);

        /// <summary>Looks up the localized string wait_chip_on.</summary>
        public static string wait_chip_on => ResourceManager.GetString("wait_chip_on", Culture);

        /// <summary>Looks up the localized string warn_lock.</summary>
        public static string warn_lock => ResourceManager.GetString("warn_lock", Culture);

        /// <summary>Looks up the localized string warn_lock_in_auto.</summary>
        public static string warn_lock_in_auto => ResourceManager.GetString("warn_lock_in_auto", Culture);

        /// <summary>Looks up the localized string warn_sleep.</summary>
        public static string warn_sleep => ResourceManager.GetString("warn_sleep", Culture);

        /// <summary>Looks up the localized string wp_reg_enable_not_set.</summary>
        public static string wp_reg_enable_not_set => ResourceManager.GetString("wp_reg_enable_not_set", Culture);

        /// <summary>Looks up the localized string wp_reg_remove_not_set.</summary>
        public static string wp_reg_remove_not_set => ResourceManager.GetString("wp_reg_remove_not_set", Culture);

        /// <summary>Looks up the localized string write.</summary>
        public static string write => ResourceManager.GetString("write", Culture);

        /// <summary>Looks up the localized string write_ng.</summary>
        public static string write_ng => ResourceManager.GetString("write_ng", Culture);

        /// <summary>Looks up the localized string write_ok.</summary>
        public static string write_ok => ResourceManager.GetString("write_ok", Culture);

        /// <summary>Looks up the localized string write_one_word.</summary>
        public static string write_one_word => ResourceManager.GetString("write_one_word", Culture);

        /// <summary>Looks up the localized string write_protect.</summary>
        public static string write_protect => ResourceManager.GetString("write_protect", Culture);

        /// <summary>Looks up the localized string write_start.</summary>
        public static string write_start => ResourceManager.GetString("write_start", Culture);

        /// <summary>Looks up the localized string you_sel_encode_all.</summary>
        public static string you_sel_encode_all => ResourceManager.GetString("you_sel_encode_all", Culture);
        /// <summary>Looks up the localized string sleep_off.</summary>
        public static string sleep_off => ResourceManager.GetString("sleep_off", Culture);

        /// <summary>Looks up the localized string sleep_while_running.</summary>
        public static string sleep_while_running => ResourceManager.GetString("sleep_while_running", Culture);

        /// <summary>Looks up the localized string sleep_always.</summary>
        public static string sleep_always => ResourceManager.GetString("sleep_always", Culture);

        /// <summary>Looks up the localized string allow_screen_off.</summary>
        public static string allow_screen_off => ResourceManager.GetString("allow_screen_off", Culture);

        /// <summary>Looks up the localized string enable_sound.</summary>
        public static string enable_sound => ResourceManager.GetString("enable_sound", Culture);
        /// <summary>Looks up the localized string restore_defaults.</summary>
        public static string restore_defaults => ResourceManager.GetString("restore_defaults", Culture);
    }
}

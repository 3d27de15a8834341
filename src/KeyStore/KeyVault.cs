/*
 * Builds eight chip descriptors during static initialization, each wrapped around its own 123-byte
 * buffer. It gathers them into one array and passes that array, with a loaded string, to the
 * flash-vendor writer exposed as Writer. ResolvedKey is loaded separately and is not passed to the
 * writer here.
 */
namespace KeyStore {

    internal class KeyVault {

        /// <summary>
        /// Fetched once, when the class is first initialized, by handing ResourceDecryptor an id
        /// computed from two constants.
        /// </summary>
        public static readonly string ResolvedKey = Localization.ResourceDecryptor.LoadString(-1371482489 ^ -1371485525);

        private static byte[] chipBytes1 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo1 = new  ChipDescriptors.ChipInfo(chipBytes1);

        private static byte[] chipBytes2 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo2 = new  ChipDescriptors.ChipInfo(chipBytes2);

        private static byte[] chipBytes3 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo3 = new  ChipDescriptors.ChipInfo(chipBytes3);

        private static byte[] chipBytes4 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo4 = new  ChipDescriptors.ChipInfo(chipBytes4);

        private static byte[] chipBytes5 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo5 = new  ChipDescriptors.ChipInfo(chipBytes5);

        private static byte[] chipBytes6 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo6 = new  ChipDescriptors.ChipInfo(chipBytes6);

        private static byte[] chipBytes7 =  new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo7 = new  ChipDescriptors.ChipInfo(chipBytes7);

        private static byte[] chipBytes8 = new byte[123];
        private static ChipDescriptors.ChipInfo chipInfo8 = new  ChipDescriptors.ChipInfo(chipBytes8);


        /// <summary>
        /// Static fields initialize in textual order, so this array must stay below the eight
        /// descriptors, or it would hold nulls. Its order differs from the field numbering and is
        /// kept as written.
        /// </summary>
        private static ChipDescriptors.ChipInfo[] chipInfos = new ChipDescriptors.ChipInfo[] {chipInfo1, chipInfo7, chipInfo2, chipInfo4, chipInfo3, chipInfo5, chipInfo6, chipInfo8};

        /// <summary>
        /// Declared last because it reads chipInfos, which must already be filled when this
        /// initializer runs.
        /// </summary>
        internal static PrileNia.flash_vendor0_type Writer = new PrileNia.flash_vendor0_type(Localization.ResourceDecryptor.LoadString(1340404402 ^ 1340403206), chipInfos);
    }

}

/*
 * Static helpers that turn user-entered text into numbers or flags and back, covering byte
 * capacities with units, hex, decimal, floating point and yes/no words. Every parse method returns
 * 0 or a caller-supplied default instead of throwing on empty, malformed or overflowing text.
 */
using System;
using System.Linq;

namespace MyTool
{
    // 容量
    public static class Cap
    {
        public static uint StringToUint(string capacity)
        {
            // 处理空字符串
            if (string.IsNullOrWhiteSpace(capacity))
                return 0;

            // 获取转换单位
            string _targetCapacity = capacity.Trim().ToUpperInvariant();
            uint _targetBytes = 1;

            string _numStr;
            int _unitIndex;

            // Units must follow at least one character and are tested longest first: "4KB" finds
            // KB at index 1, giving 4 × 1024 = 4096, while testing "B" first would find index 2
            // and leave "4K", which fails to parse.
            if (_targetCapacity.IndexOf("KB") >= 1)
            {
                _unitIndex = _targetCapacity.IndexOf("KB");
                _targetBytes = 1024;
                _numStr = _targetCapacity[..(_unitIndex)];
            }
            else if (_targetCapacity.IndexOf("MB") >= 1)
            {
                _unitIndex = _targetCapacity.IndexOf("MB");
                _targetBytes = 1024 * 1024;
                _numStr = _targetCapacity[..(_unitIndex)];
            }
            else if (_targetCapacity.IndexOf("B") >= 1)
            {
                _unitIndex = _targetCapacity.IndexOf("B");
                _numStr = _targetCapacity[..(_unitIndex)];
            }
            else
            {
                // Text with no recognized unit, such as "4096", is read as a plain byte count.
                _numStr = _targetCapacity;
            }

            // 清理数字字符串
            _numStr = _numStr.Trim();

            if (uint.TryParse(_numStr, out uint _num))
            {
                uint _result;
                try
                {
                    // checked makes a product above uint.MaxValue throw: "5000MB" is 5000 ×
                    // 1048576 = 5242880000 > 4294967295, and the catch turns it into 0, the same
                    // as unparseable text.
                    _result = checked(_num * _targetBytes);
                }
                catch (OverflowException)
                {
                    _result = 0;
                }
                return _result;
            }
            else
            {
                return 0;
            }
        }

        public static string UintToString(uint bytes)
        {
            // Picks the largest unit that divides evenly: 2097152 becomes "2MB", 3072 becomes
            // "3KB", and 1536 stays "1536", which StringToUint reads back as bytes.
            if (bytes >= 1024 * 1024 && bytes % (1024 * 1024) == 0)
                return $"{bytes / (1024 * 1024)}MB";

            if (bytes >= 1024 && bytes % 1024 == 0)
                return $"{bytes / 1024}KB";

            return bytes.ToString();
        }
    }


    // HEX
    public static class HexHelper
    {
        public static uint StringToUint(string hexString, uint defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(hexString))
                return defaultValue;

            string _hex = hexString.Trim();

            if (_hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                _hex = _hex.Substring(2);

            if (string.IsNullOrEmpty(_hex))
                return defaultValue;

            try
            {
                // Any exception from base-16 conversion, for non-hex characters or values too
                // large for uint, becomes defaultValue.
                return Convert.ToUInt32(_hex, 16);
            }
            catch
            {
                return defaultValue;
            }
        }


        public static string UintToString(uint value, int hexLength = 0)
        {
            // The digit count is rounded up to whole bytes with a minimum of one, so 5 gives
            // "0x05" and 0x1A3 gives "0x01A3"; a nonzero hexLength replaces this width, and the X
            // format pads to it but never drops digits.
            int _tbalen = Math.Max(2, value.ToString("x").Length);
            if (_tbalen % 2 != 0) _tbalen += 1;
            if (hexLength != 0) _tbalen = hexLength;

            return "0x" + value.ToString("X" + _tbalen.ToString());
        }
    }

    // DEC
    public static class DecHelper
    {
        public static uint StringToUint(string decString, uint defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(decString))
                return defaultValue;

            string _dec = decString.Trim();
            if (string.IsNullOrWhiteSpace(_dec))
                return defaultValue;

            try
            {
                return Convert.ToUInt32(_dec, 10);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string UintToString(uint value)
        {
            return value.ToString();
        }
    }

    // Float
    public static class FloatHelper
    {
        public static double StringToFloat(string floatString, double defaultValue = 0.0)
        {
            if (string.IsNullOrWhiteSpace(floatString))
                return defaultValue;

            string _floatStr = floatString.Trim();
            if (string.IsNullOrWhiteSpace(_floatStr))
                return defaultValue;

            // Parsing uses the current culture, so the expected decimal separator depends on
            // machine settings.
            if (double.TryParse(_floatStr, out double _result))
                return _result;

            return defaultValue;
        }

        // 去除无用的.0
        public static string FloatToString(double value, bool trimEndZeros = true)
        {
            string _str = value.ToString();

            // The exponent check keeps "1.5E+20" from losing the zero of its exponent; text
            // formatted with a comma separator has no '.', so it is left untouched.
            if (trimEndZeros && _str.Contains('.') && !_str.Contains("E", StringComparison.OrdinalIgnoreCase))
            {
                _str = _str.TrimEnd('0').TrimEnd('.');
            }

            return _str;
        }
    }

    // YN 是 Yes or No 的缩写
    public static class YNHelper
    {
        public static bool StringToBool(string ynString, bool defaultValue = true)
        {
            if (string.IsNullOrWhiteSpace(ynString))
                return defaultValue;

            // Any text containing "no" in any case returns false, including "none" or "Unknown";
            // all other text, "Yes" included, returns defaultValue, so "Yes" reads as true only
            // while defaultValue is true.
            if (ynString.Contains("No", StringComparison.OrdinalIgnoreCase))
                return false;

            return defaultValue;
        }

        public static string BoolToString(bool value)
        {
            if (value == false)
                return "No";
            return "Yes";
        }
    }
}

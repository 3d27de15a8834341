/*
 * Holds one OTP region's index, address, size, lock state, file path and selection flag for data
 * binding, raising PropertyChanged whenever a property is set. Setting a raw value (index,
 * address, size or lock state) also rebuilds a matching display string through that string's
 * private setter, so one assignment raises two notifications. The display strings keep their fixed
 * initial values until the raw values are first assigned.
 */
using PrileNia.Resources;
using Localization;
using System.ComponentModel;
using System.Windows;

namespace PrileNia.Resources
{
    public class OTPInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields; the four display strings are only rewritten by the setters of their raw
        /// values.
        /// </summary>
        private bool isSelected = false;
        private int indexDec;
        private uint addrHex;
        private uint sizeDec;
        private OTPLockState lockState;
        private string indexString = "0";
        private string addrString = "0x00";
        private string sizeString = "0";
        private string lockString = "未知";
        private string filePath;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // No equality check is made, so assigning the same value still raises a
                // notification.
                isSelected = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29518));
            }
        }

        public int IndexDec
        {
            get { return indexDec; }
            set
            {
                indexDec = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29542));
                // The display index is one-based: IndexDec 0 shows "1", IndexDec 3 shows "4".
                IndexString = (IndexDec + 1).ToString();
            }
        }

        public uint AddrHex
        {
            get { return addrHex; }
            set
            {
                addrHex = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29562));
                // The text is a loaded prefix joined with AddrHex formatted by a loaded format
                // string. The raw value's notification fires first, so a listener reading
                // AddrString at that moment still sees the old text.
                AddrString = ResourceDecryptor.LoadString(2534) + AddrHex.ToString(ResourceDecryptor.LoadString(4022));
            }
        }

        public uint SizeDec
        {
            get { return sizeDec; }
            set
            {
                sizeDec = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29580));
                SizeString = SizeDec.ToString();
            }
        }

        public OTPLockState LockState
        {
            get { return lockState; }
            set
            {
                lockState = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29598));
                // The default branch also covers values cast to OTPLockState that match none of
                // its three named members.
                switch (LockState)
                {
                    case OTPLockState.UNKNOW:
                        LockString = Langs.unknown;
                        break;
                    case OTPLockState.NO:
                        LockString = Langs.unlocked;
                        break;
                    case OTPLockState.YES:
                        LockString = Langs.locked;
                        break;
                    default:
                        LockString = Langs.unknown;
                        break;
                }
            }
        }

        public string IndexString
        {
            get { return indexString; }
            // The private setter keeps the text in step with IndexDec, since only the IndexDec
            // setter writes it.
            private set
            {
                indexString = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29620));
            }
        }

        public string AddrString
        {
            get { return addrString; }
            private set
            {
                addrString = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29646));
            }
        }

        public string SizeString
        {
            get { return sizeString; }
            private set
            {
                sizeString = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29670));
            }
        }

        public string LockString
        {
            get { return lockString; }
            private set
            {
                lockString = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29694));
            }
        }

        public string FilePath
        {
            get { return filePath; }
            set
            {
                // FilePath has no derived text; it is only stored and announced.
                filePath = value;
                OnPropertyChanged(ResourceDecryptor.LoadString(29718));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when nothing is subscribed; subscribed
            // handlers run synchronously inside the setter that called this.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Maps an outcome to a Windows system sound and plays it. It reads the shared
 * UIInfo.Instance.IsEnableSound setting on every call, so turning sound off takes effect at once.
 */
namespace PrileNia.Resources
{
    /// <summary>
    /// Plays the system sound for an operation's outcome, when UIInfo.IsEnableSound allows it.
    /// </summary>
    public static class SoundPlayer
    {
        public enum SoundType
        {
            Success,
            Warning,
            Error
        }

        public static void Play(SoundType type)
        {
            if (!UIInfo.Instance.IsEnableSound)
            {
                return;
            }
            switch (type)
            {
                case SoundType.Success:
                    System.Media.SystemSounds.Asterisk.Play();
                    break;
                case SoundType.Warning:
                    System.Media.SystemSounds.Exclamation.Play();
                    break;
                // Error and any value outside the enum both play the Hand sound.
                default:
                    System.Media.SystemSounds.Hand.Play();
                    break;
            }
        }
    }
}

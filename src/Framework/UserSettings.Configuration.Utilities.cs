using System.Linq;

namespace Torritix.Obviria.UserSettings.Configuration.Utilities
{
    public static class UserSettingsHelperUtility
    {
        private const int RELEASE_ID_LENGTH = 5;

        /// <summary>
        /// A release id is five letters or digits. When it is not valid, reason says why.
        /// </summary>
        public static bool IsValidReleaseId(string releaseId, ref string reason)
        {
            if (string.IsNullOrWhiteSpace(releaseId))
            {
                reason = "The release id is empty";
                return false;
            }

            if (releaseId.Length != RELEASE_ID_LENGTH || !releaseId.All(char.IsLetterOrDigit))
            {
                reason = $"The release id must be {RELEASE_ID_LENGTH} letters or digits";
                return false;
            }
            return true;
        }
    }
}

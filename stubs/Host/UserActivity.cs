// Stand-in for the operating system's user-activity queries: the activity in progress is the one
// named by the setting UserActivity (a UserActivityType name), none by default.
using System;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.UserActivityMonitor
{
    public enum UserActivityType
    {
        None,
        PresentationMode,
        FullScreenApplication
    }

    public class UserActivity
    {
        public UserActivityType GetUserActivityTypeInProgress()
        {
            return Enum.TryParse(new ConfigValue<string>("UserActivity", string.Empty), true, out UserActivityType activity) ? activity : UserActivityType.None;
        }

        public bool IsUserActivityInProgress(ref UserActivityType userActivityType)
        {
            userActivityType = GetUserActivityTypeInProgress();
            return userActivityType != UserActivityType.None;
        }

        /// <summary>
        /// With forceUpdate no activity is reported.
        /// </summary>
        public bool IsUserActivityInProgress(ref DownloadResultCode downloadResultCode, bool forceUpdate)
        {
            if (forceUpdate || GetUserActivityTypeInProgress() == UserActivityType.None)
            {
                return false;
            }
            downloadResultCode = DownloadResultCode.UserActivity;
            return true;
        }

        /// <summary>
        /// With forceUpdate no activity is reported.
        /// </summary>
        public bool IsUserActivityInProgress(ref ExtensibleApplyResultCode applyResultCode, bool forceUpdate = false)
        {
            if (forceUpdate || GetUserActivityTypeInProgress() == UserActivityType.None)
            {
                return false;
            }
            applyResultCode = ExtensibleApplyResultCode.UserActivity;
            return true;
        }
    }
}

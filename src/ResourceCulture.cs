using System.Globalization;
using System.Resources;

namespace VS802_Update
{
    /// <summary>
    /// The window texts in the chosen language, from Language\Resource.resx (English) and
    /// Language\Resource.zh-CN.resx (Chinese). The language holds for every thread.
    /// </summary>
    public static class ResourceCulture
    {
        private static readonly ResourceManager resource_manager = new ResourceManager("VS802_Update.Language.Resource", typeof(ResourceCulture).Assembly);
        private static CultureInfo culture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// "zh-CN" or "en-US".
        /// </summary>
        public static void SetCurrentCulture(string name)
        {
            culture = CultureInfo.GetCultureInfo(name);
        }

        public static string GetString(string id)
        {
            return resource_manager.GetString(id, culture);
        }
    }
}

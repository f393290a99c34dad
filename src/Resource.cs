/*
 * Localized string lookup by ResourceKey: each overload passes the key's enum name to the shared
 * LanguageResources in lr. While lr is null it returns that name unchanged.
 */
using BelneVel.PlugIn;

namespace BelneVel.LogOn 
{
    class Resource
    {
        private Resource()
        {
        }

        internal static string GetString(ResourceKey key)
        {
            if (lr == null)
                return key.ToString();
            return lr.GetString(key.ToString());
        }

        internal static string GetString(ResourceKey key, params string[] parameter)
        {
            if (lr == null)
                return key.ToString();
            return lr.GetString(key.ToString(), parameter);
        }

        internal static string GetString(ResourceKey key, string[] parameter, bool[] areParameterDB)
        {
            if (lr == null)
                return key.ToString();
            return lr.GetString(key.ToString(), parameter, areParameterDB);
        }

        /// <summary>
        /// Stays null until some other code assigns it, so until then every GetString call yields
        /// the bare key name.
        /// </summary>
        internal static LanguageResources lr = null;
    }
}

/*
 * Extension methods over Newtonsoft.Json that turn a JsonException into a default result instead
 * of throwing.
 */
using Newtonsoft.Json;

namespace WelriFen.Extension.Utilities
{
    internal static class JsonUtilities
    {

        /// <summary>
        /// Returns default(T), which is null for reference types, when the text is not valid JSON.
        /// Exceptions other than JsonException are not caught.
        /// </summary>
        public static T DeserializeObject<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
            }
            return default(T);
        }
        /// <summary>
        /// With isIgnoreNullValue set, null-valued properties are left out of the output. A
        /// JsonException yields an empty string.
        /// </summary>
        public static string SerializeObject(this object value,bool isIgnoreNullValue=false)
        {
            
            try
            {
                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                if (isIgnoreNullValue)
                {
                    jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                }
                
                return JsonConvert.SerializeObject(value, jsonSerializerSettings);
            }
            catch (JsonException)
            {
            }
            return "";
        }
    }
}

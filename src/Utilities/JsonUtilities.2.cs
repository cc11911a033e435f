using Newtonsoft.Json;

namespace WelriFen.Extension.Utilities
{
    internal class JsonUtilities
    {
        public static T DeserializeObject<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            } catch (JsonException)
            {
                return default(T);
            }
        }

        public static string SerializeObject(object json, bool isIgnoreNullValue = false)
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                if (isIgnoreNullValue)
                {
                    settings.NullValueHandling = NullValueHandling.Ignore;
                }
               return JsonConvert.SerializeObject(json, settings);
            } catch (JsonException)
            {
                return "";
            }
        }
    }
}

using Newtonsoft.Json;

namespace HttpDownload
{
    public static class JSONHelper
    {
        /// <summary>Gives null for text that is not valid JSON of the type.</summary>
        public static T? Deserialize<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a download address into its parts: a JSON array of addresses gives each of them in order,
        /// any other text is one address.
        /// </summary>
        public static List<string> ParseUrlFormat(string urlOrJson)
        {
            var text = urlOrJson?.Trim() ?? string.Empty;
            if (text.StartsWith("["))
            {
                return (Deserialize<List<string>>(text) ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
            }
            return text.Length == 0 ? new List<string>() : new List<string> { text };
        }
    }
}

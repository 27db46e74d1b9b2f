// Stand-in server (see Program.cs): the services' data, held in memory as one JSON document with a
// part for each service ("melbenix", "caltano", "xero"), each part holding named lists of records.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class State
    {
        private static readonly Regex relativeDate = new Regex(@"^today([+-]\d+)?$");

        public State(string json)
        {
            Load(json);
        }

        public JObject Root { get; private set; }

        /// <summary>
        /// Replaces the state. A string "today", "today-5" or "today+1" becomes that date, so data
        /// files never age out of the date windows that XeroSync uses.
        /// </summary>
        public void Load(string json)
        {
            Root = (JObject)Parse(json);
            foreach (JValue value in Root.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                Match match = relativeDate.Match((string)value);
                if (match.Success)
                    value.Value = DateTime.Today.AddDays(match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 0).ToString("s");
            }
        }

        /// <summary>
        /// The named list of a service's part, made empty when the data has none.
        /// </summary>
        public JArray List(string service, string name)
        {
            var part = Root[service] as JObject;
            if (part == null)
                Root[service] = part = new JObject();
            var list = part[name] as JArray;
            if (list == null)
                part[name] = list = new JArray();
            return list;
        }

        /// <summary>
        /// Dates stay the strings they were sent as, so records keep the form they were given in.
        /// </summary>
        public static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JToken.Load(reader);
        }
    }
}

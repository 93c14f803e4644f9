using System.Web.Script.Serialization;

namespace NativeIdentity {
    // One serializer for the transfer core: numbers read back as int/long, arrays as IList, objects as Dictionary<string, object>.
    internal static class Json {
        /// <summary>
        /// Lifts the default limit of 2,097,152 characters, so long chat files can still be read.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal static string Serialize(object value) { return Serializer.Serialize(value); }
        internal static T Deserialize<T>(string text) { return Serializer.Deserialize<T>(text); }
    }
}

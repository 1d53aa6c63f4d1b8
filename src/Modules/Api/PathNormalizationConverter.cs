/*
 * Applies Unicode normalization to path names as they cross the JSON boundary. Values read from
 * the API are normalized to the configured local form, and values written are normalized to the
 * remote form. Both forms are read from GlobalConfiguration on every call, so that configuration
 * must be set before any serialization or deserialization.
 */
using Newtonsoft.Json;
using System;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api
{
    public class PathNormalizationConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(string)) { return true; }
            if (objectType == typeof(string[])) { return true; }
            return false;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only string token values are handled; any other token, such as null, yields null.
            var value = reader.Value as string;
            if (value == null) { return null; }
            return value.Normalize(GlobalConfiguration.Instance.DriveOptions.LocalPathNormalizationForm);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is string text) { WriteJson(writer, text); return; }
            if (value is string[] segments) { WriteJson(writer, segments, serializer); return; }
            // Reached only when the converter sits on a member whose value is neither a string nor
            // a string array.
            throw new NotSupportedException();
        }

        private void WriteJson(JsonWriter writer, string[] value, JsonSerializer serializer)
        {
            // The array goes through the Normalize extension with the remote form and is then
            // written by the serializer; a null array is written as JSON null.
            serializer.Serialize(writer, value?.Normalize(GlobalConfiguration.Instance.DriveOptions.RemotePathNormalizationForm));
        }

        private void WriteJson(JsonWriter writer, string value)
        {
            writer.WriteValue(value?.Normalize(GlobalConfiguration.Instance.DriveOptions.RemotePathNormalizationForm));
        }
    }
}

using System;
using Newtonsoft.Json;
using LogLib;

namespace SerializerLib
{
    /// <summary>
    /// Stateless helper; neither method throws to callers, failures come back as default(T) or an
    /// empty string.
    /// </summary>
    public static class SerializerHelper
    {
        #region Serializer/DeserializeObject

        /// <summary>
        /// Deserialize an object from a JSON string
        /// </summary>
        public static T DeserializeObject<T>(string str)
        {
            try
            {
                // The literal "001" is handled the same as null or empty input: logged as an error
                // and answered with default(T), which is null for reference types and zero for
                // value types.
                if (string.IsNullOrEmpty(str) || str.Equals("001"))
                {
                    LogMessager.Write("Json DeserializeObject str is NULL !", LogMessager.LogMessageType.Error);

                    return default(T);
                }

                var jsonSerializerSettings = new JsonSerializerSettings();
                //The handling of NULL values, the receiver of an object here will take the initial value
                jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;

                return JsonConvert.DeserializeObject<T>(str, jsonSerializerSettings);
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the message. Callers cannot tell a parse
                // failure from empty input, since both return default(T).
                LogMessager.Write("Json DeserializeObject Exception:" + ex.StackTrace, LogMessager.LogMessageType.Error);
                return default(T);
            }
        }

        /// <summary>
        /// Json serializer
        /// </summary>
        public static string SerializerObject(object serializerObject)
        {
            string results = "";

            try
            {
                if (serializerObject == null)
                {
                    LogMessager.Write("Json SerializerObject is NULL", LogMessager.LogMessageType.Error);
                    return results;
                }

                var jsonSerializerSettings = new JsonSerializerSettings();
                //The handling of NULL values. On the sender side, the NULL value will not be passed
                jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;

                results = JsonConvert.SerializeObject(serializerObject, jsonSerializerSettings);
            }
            catch (Exception ex)
            {
                // Logged at info level, and the empty string is returned, the same result as a
                // null input.
                LogMessager.WriteInfo("Json serializer exception:" + ex.Message);
            }

            return results;
        }

        #endregion
    }
}

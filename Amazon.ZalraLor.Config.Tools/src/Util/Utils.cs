/*
 * Static helpers for typed dictionary and app-setting lookups that convert values through
 * Convert.ChangeType. They also compare objects by their serialized JSON text and wrap delegates
 * to adapt them or swallow their exceptions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Amazon.ZalraLor.Config.Tools.Util
{
    public static class Utils
    {
        /// <summary>
        /// A missing key or a null value yields defaultValue. Otherwise the value is converted, so
        /// "30" with T as int gives 30, and an unconvertible value throws instead of falling back.
        /// </summary>
        public static T DictionaryValue<T, K, V>(IDictionary<K, V> dictionary, K key, T defaultValue)
        {
            return dictionary.ContainsKey(key) && dictionary[key] != null
                ? (T) Convert.ChangeType(dictionary[key], typeof(T))
                : defaultValue;
        }

        /// <summary>
        /// Checks whether whether a value is in the dictionary and return the related value if exists.
        /// </summary>
        public static T DictionaryValueThreadSafe<T, TK, TV>(IDictionary<TK, TV> dictionary, TK key, T defaultValue)
        {
            // Locks the dictionary object itself, which only excludes other code that locks on the
            // same instance.
            lock (dictionary)
            {
                return DictionaryValue(dictionary, key, defaultValue);
            }
        }

        /// <summary>
        /// Compares compact serialized text, so two maps with equal entries in a different key
        /// order can compare as different.
        /// </summary>
        public static bool SameJson(object obj1, object obj2)
        {
            var serializer = JsonParser.ToJson(obj1, false);
            var serializer2 = JsonParser.ToJson(obj2, false);
            return serializer == serializer2;
        }

        public static T ReadAppConfigSetting<T>(string key, T resultIfMissing = default(T))
        {
            var valueString = ConfigurationManager.AppSettings[key];
            // A present but empty setting is not treated as missing; with T as int, ChangeType
            // throws on it.
            return valueString == null ? resultIfMissing : (T) Convert.ChangeType(valueString, typeof(T));
        }

        public static T ReadAppConfigSettingStrict<T>(string key)
        {
            var valueString = ConfigurationManager.AppSettings[key];
            if (valueString == null)
                throw new KeyNotFoundException("Could not find app setting for key " + key);
            return (T) Convert.ChangeType(valueString, typeof(T));
        }

        /// <summary>
        /// result is captured when the Func is built, so every call returns that same value.
        /// </summary>
        public static Func<T> ActionToFunc<T>(Action action, T result = default(T))
        {
            return () =>
            {
                action();
                return result;
            };
        }

        /// <summary>
        /// Swallows any exception and logs it only at Debug level, so the caller cannot tell
        /// whether the action failed.
        /// </summary>
        public static void RunSafe(Action action, Contracts.ILogger log)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                log.Debug("action failed", e);
            }
        }
    }
}

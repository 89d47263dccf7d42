/*
 * Reads the gameplay configuration from StreamingAssets/Gameplay, one <section>.json file for each
 * key of ConfigurationContract.Sections, and parses the texts together. A configuration error or a
 * file that cannot be read goes to the failure callback as its message; otherwise the success
 * callback receives the configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FactoryPrototype
{
    public static class GameplayConfigurationLoader
    {
        /// <summary>
        /// Only reading and parsing sit inside the try, so an exception thrown by loaded is not
        /// reported as a configuration error.
        /// </summary>
        public static IEnumerator Load(Action<GameplayConfiguration> loaded, Action<string> failed)
        {
            GameplayConfiguration config;
            try
            {
                var folder = Path.Combine(Application.streamingAssetsPath, "Gameplay");
                var files = new Dictionary<string, string>();
                foreach (var section in ConfigurationContract.Sections.Keys)
                    files[section] = File.ReadAllText(Path.Combine(folder, section + ".json"));
                config = GameplayConfiguration.Parse(files);
            }
            catch (Exception e) when (e is ConfigurationException || e is IOException || e is UnauthorizedAccessException)
            {
                failed(e.Message);
                yield break;
            }
            loaded(config);
        }
    }
}

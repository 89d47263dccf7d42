// Stand-in for Unity: Resources from the build's Resources/ folder, PlayerPrefs in a JSON file, JsonUtility.
//
// Resources.Load<T>("A/B") reads Resources/A/B with the first extension that gives a T:
//   .png → Texture2D (size from the PNG header), .json/.txt → TextAsset, .shader → Shader (named as in its
//   `Shader "…"` line), .prefab → GameObject. Each file is loaded once; null when absent.
// A .prefab is JSON of the stand-in's own, one object per node:
//   { "name": "SquareIconButton", "active": true,
//     "rectTransform": { "anchorMin": {"x":0,"y":1}, "sizeDelta": {"x":36,"y":36} },
//     "components": [ { "type": "UnityEngine.UI.Image", "color": {"r":1,"g":1,"b":1,"a":1} },
//                     { "type": "UnityEngine.UI.Button", "targetGraphic": {"ref": ""} } ],
//     "children": [ { "name": "Glyph", … } ] }
// "rectTransform" (optional) turns the Transform into a RectTransform and sets its properties. A component
// is a full type name plus field or property values, read by Newtonsoft.Json into the member's type (enums by
// name, structs by their fields). {"ref": "path"} names an object of the prefab by its path below the root
// ("" is the root, "Child/Grandchild") and gives that GameObject, or its first component of the member's type.
// The prefab is a template: inactive, not in Engine.Roots, no messages; Object.Instantiate clones it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new();
        static readonly string[] extensions = { ".png", ".json", ".txt", ".shader", ".prefab" };

        public static T Load<T>(string path) where T : Object
        {
            foreach (var extension in extensions)
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + extension);
                if (!File.Exists(file)) continue;
                if (!loaded.TryGetValue(file, out var asset)) loaded[file] = asset = Read(file, extension);
                if (asset is T found) return found;
            }
            return null;
        }

        static Object Read(string file, string extension)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            switch (extension)
            {
                case ".png":
                    var header = File.ReadAllBytes(file);
                    return new Texture2D(BigEndian(header, 16), BigEndian(header, 20)) { name = name };
                case ".shader":
                    var declared = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                    return new Shader { name = declared.Success ? declared.Groups[1].Value : name };
                case ".prefab":
                    var values = new List<(Object, JObject)>();
                    var root = Build(JObject.Parse(File.ReadAllText(file)), values);
                    foreach (var (target, json) in values)
                        foreach (var property in json.Properties().Where(p => p.Name != "type"))
                            Assign(target, property.Name, property.Value, root);
                    return root;
                default:
                    return new TextAsset(File.ReadAllText(file)) { name = name };
            }
        }

        static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

        static GameObject Build(JObject node, List<(Object, JObject)> values)
        {
            var go = new GameObject((string)node["name"] ?? "GameObject", true) { activeSelf = (bool?)node["active"] ?? true };
            if (node["rectTransform"] is JObject rect) values.Add((go.AddComponent<RectTransform>(), rect));
            foreach (JObject component in node["components"] ?? new JArray())
            {
                var typeName = (string)component["type"];
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidDataException("Prefab component type not found: " + typeName);
                values.Add((go.GetComponent(type) ?? go.AddComponent(type), component));
            }
            foreach (JObject child in node["children"] ?? new JArray()) Build(child, values).transform.SetParent(go.transform, false);
            return go;
        }

        static void Assign(Object target, string member, JToken value, GameObject root)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                if (t.GetProperty(member, flags) is PropertyInfo p && p.CanWrite) { p.SetValue(target, Value(value, p.PropertyType, root)); return; }
                if (t.GetField(member, flags) is FieldInfo f) { f.SetValue(target, Value(value, f.FieldType, root)); return; }
            }
            throw new InvalidDataException($"Prefab: {target.GetType().Name} has no member {member}");
        }

        static object Value(JToken value, Type type, GameObject root)
        {
            if (value is not JObject json || json["ref"] is not JToken path) return value.ToObject(type);
            var go = (string)path == "" ? root : root.transform.Find((string)path).gameObject;
            return type == typeof(GameObject) ? go : go.GetComponent(type);
        }
    }

    /// Kept in memory; Save writes PlayerPrefs.json beside the program, read again on first use after a start or Engine.Reset.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string FilePath => Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
        static Dictionary<string, object> Values => values ??= File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) : new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is long or int ? Convert.ToInt32(v) : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
        internal static void Reset() => values = null;
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

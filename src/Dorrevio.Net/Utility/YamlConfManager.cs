using System.IO;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
    public static class YamlConfManager
    {
        private static YamlMappingNode _mRoot;

        public static void LoadYamlConfiguration(string path)
        {
            var yaml = new YamlStream();
            using (var reader = File.OpenText(path))
                yaml.Load(reader);
            _mRoot = (YamlMappingNode)yaml.Documents[0].RootNode;
        }

        public static string GetScalarValue(string section, string key)
        {
            return ((YamlScalarNode)((YamlMappingNode)_mRoot[section])[key]).Value;
        }
    }
}

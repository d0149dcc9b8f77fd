/*
 * Converts between trend configuration file paths and display names: a name is the file name
 * without its extension, with underscores shown as spaces, and a file name is built back from a
 * name.
 */
using System;
using System.IO;

namespace Visualization.App.Model.TrendSystem.Config
{
    public record TrendConfigurationItem(string Path)
    {
        public string FileName => System.IO.Path.GetFileName(Path);
        public string Name => GetNameFromFileName(Path);

        public static string GetNameFromFileName(string fileName)
        {
            if (String.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
            return System.IO.Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');
        }

        /// <summary>
        /// Null or whitespace names come back unchanged. Spaces and invalid characters both become
        /// underscores, so "a/b" gives "a_b.xml", which reads back as "a b".
        /// </summary>
        public static string GetFileNameFromName(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            string base_name = name;
            base_name = base_name.Replace(' ', '_');
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                base_name = base_name.Replace(c, '_');
            }
            // The case-insensitive check keeps "data.XML" unchanged, while "Plant A" becomes
            // "Plant_A.xml".
            if (!base_name.TrimEnd().EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                base_name += ".xml";
            }
            return base_name;
        }

        public override string ToString()
        {
            return $"{Name} ({Path})";
        }
    }
}

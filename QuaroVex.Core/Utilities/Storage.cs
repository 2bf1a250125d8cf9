using System.IO;
using System.Xml.Linq;

namespace QuaroVex.Core.Utilities
{
    /// <summary>
    /// The settings file an earlier version left beside the database, holding the user's name and
    /// password: &lt;Storage&gt;&lt;UserName/&gt;&lt;Password/&gt;&lt;/Storage&gt;.
    /// </summary>
    public static class Storage
    {
        public enum ElementSelect
        {
            UserName,
            Password
        }

        public static string GetStoragePathAndFile() => Path.Combine(Constants.ProgramData, "Storage.xml");

        public static bool StorageAlreadyExists() => File.Exists(GetStoragePathAndFile());

        public static string GetStorageKey(ElementSelect element)
        {
            return XDocument.Load(GetStoragePathAndFile()).Root?.Element(element.ToString())?.Value;
        }
    }
}

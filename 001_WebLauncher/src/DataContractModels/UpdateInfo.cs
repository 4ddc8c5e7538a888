using System.Collections.Generic;
using System.Xml.Serialization;

namespace WebLauncher.DataContractModels
{
    /// <summary>
    /// The manifest a base folder on a mirror carries as UpdateInfo.xml: its version and the tree
    /// of files, each packed on the mirror as name.zip beside where it sits in the tree.
    /// </summary>
    [XmlRoot("UpdateInfo")]
    public class UpdateInfoModel
    {
        public int Version { get; set; }

        public FolderModel Folder { get; set; }
    }

    public class FolderModel
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("File")]
        public List<FileModel> Files { get; set; }

        [XmlElement("Folder")]
        public List<FolderModel> Folders { get; set; }
    }

    public class FileModel
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("size")]
        public long Size { get; set; }

        /// <summary>CRC-32 of the unpacked file, as lower-case hex.</summary>
        [XmlAttribute("hash")]
        public string Hash { get; set; }

        /// <summary>Where the archive sits under <see cref="BaseUrl"/>, folder by folder.</summary>
        [XmlIgnore]
        public string Path { get; set; }

        /// <summary>The folder under the install folder the file is unpacked into.</summary>
        [XmlIgnore]
        public string SavePath { get; set; }

        /// <summary>The manifest's base on the mirror, relative or absolute.</summary>
        [XmlIgnore]
        public string BaseUrl { get; set; }
    }
}

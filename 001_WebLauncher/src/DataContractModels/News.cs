/*
 * Describes the XML update configuration that XmlSerializer reads and writes. UpdateConfig is the
 * root and holds link and path settings as child elements named after their properties. It also
 * holds a NewsList of News entries and a Servers list of ServerModel entries, and each server
 * carries its own Locale children. Members with no attribute map to elements of the same name. The
 * constructors set defaults, which stay in place whenever the matching element is absent from the
 * document.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WebLauncher.DataContractModels
{
    /// <summary>
    /// Each property is read from a child element of the same name. Date is kept as plain text and
    /// is not parsed here.
    /// </summary>
    public class News
    {
        public string TitleRu { get; set; }

        public string TitleEn { get; set; }

        public string BodyRu { get; set; }

        public string BodyGeo { get; set; }

        public string BodyEn { get; set; }

        public string Date { get; set; }

        public string Tag { get; set; }

        public string Link { get; set; }

        public string PictureLink { get; set; }

        public string TitleCor { get; set; }

        public string BodyCor { get; set; }
    }

    /// <summary>
    /// One entry of the server list — a world the launcher can install or play.
    /// 
    /// Id is the server's own identity; ApiId says which server the account
    /// API should be pointed at. IsDev is read from the "dev" attribute.
    /// </summary>
    [XmlRoot("Server")]
    public class ServerModel
    {
        /// <summary>
        /// These attributes sit on the Server element itself, while PatchPath and ClientPath below
        /// are child elements.
        /// </summary>
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("title")]
        public string Title { get; set; }

        [XmlAttribute("apiId")]
        public string ApiId { get; set; }

        /// <summary>
        /// Parsed as an XML boolean, so "true" or "1" sets it, and a server with no dev attribute
        /// counts as not dev.
        /// </summary>
        [XmlAttribute("dev")]
        public bool IsDev { get; set; }

        public string PatchPath { get; set; }

        public string ClientPath { get; set; }

        /// <summary>
        /// The server's clients per language.
        /// </summary>
        [XmlElement("Locale")]
        public List<ServerLocaleModel> Locales { get; set; }

        /// <summary>
        /// Starts with an empty list, so code reading Locales meets no null when a server lists no
        /// Locale elements.
        /// </summary>
        public ServerModel()
        {
            Locales = new List<ServerLocaleModel>();
        }
    }

    /// <summary>
    /// A language of a server, with the directory and exe of its client.
    /// </summary>
    [XmlRoot("Locale")]
    public class ServerLocaleModel
    {
        [XmlAttribute("lang")]
        public string Lang { get; set; }

        [XmlAttribute("dir")]
        public string Dir { get; set; }

        [XmlAttribute("exe")]
        public string Exe { get; set; }
    }

    [XmlRoot("UpdateConfig")]
    public class UpdateConfig
    {
        public string UpdaterTitle { get; set; }

        public string SelfUpdatePath { get; set; }

        public int UpdaterVersion { get; set; }

        public string GameStartPathRu { get; set; }

        public string GameStartPathEng { get; set; }

        public string Season2GameStartPathRu { get; set; }

        public string Season2GameStartPathEng { get; set; }

        public string PatchPath { get; set; }

        public string SiteLink { get; set; }

        public string SiteMasterLink { get; set; }

        public string AboutLink { get; set; }

        public string WikiLink { get; set; }

        public string QuestLink { get; set; }

        public string MapLink { get; set; }

        public string RegLink { get; set; }

        public string ForumLink { get; set; }

        public string HelpLink { get; set; }

        public string BonusLink { get; set; }

        public string FBLink { get; set; }

        public string DiscordLink { get; set; }

        public string TelegramLink { get; set; }

        public string VkLink { get; set; }

        public string InstaLink { get; set; }

        public string YouTubeLink { get; set; }

        public string RakushkaLink { get; set; }

        public string BotLink { get; set; }

        public string NewsLink { get; set; }

        public string SupportLink { get; set; }

        public string DonationLink { get; set; }

        public string CabinetLink { get; set; }

        public string L2Top { get; set; }

        public string MMOTop { get; set; }

        public string TwitterLink { get; set; }

        public bool UseLightPatch { get; set; }

        public bool FastCheckStart { get; set; }

        /// <summary>
        /// With no name given, the wrapper element is NewsList and each item element is News, named
        /// after its type.
        /// </summary>
        [XmlArray]
        public News[] NewsList { get; set; }

        public string PatchLink { get; set; }

        public string ClientPath { get; set; }

        /// <summary>
        /// The servers this launcher carries, in the order they are listed.
        /// </summary>
        [XmlArray("Servers")]
        [XmlArrayItem("Server")]
        public List<ServerModel> Servers { get; set; }

        /// <summary>
        /// UpdaterVersion is 1 unless the document supplies its own value. NewsList and Servers
        /// start empty rather than null, so a document without them still gives empty collections.
        /// </summary>
        public UpdateConfig()
        {
            UpdaterVersion = 1;
            NewsList = new News[0];
            Servers = new List<ServerModel>();
        }
    }
}

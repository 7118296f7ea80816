/*
 * Data record for a watch folder, written to and read from XML elements named id, url and title.
 */
using System;
using Uploader.Services;

namespace Uploader.Model
{
    [Serializable]
    public class WatchFolder
    {
        [System.Xml.Serialization.XmlElement(ElementName = "id")]
        public int ID { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "url")]
        public string Url { get; set; }
        [System.Xml.Serialization.XmlElement(ElementName = "title")]
        public string Title { get; set; }
    }    
}

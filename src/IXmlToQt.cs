/*
 * COM-visible interface with a fixed GUID. For each of three movie styles it offers one entry
 * point taking an XML string and one taking an XmlDocument, plus a parameterless FakeQt.
 */
using System.Runtime.InteropServices;
using System.Xml;

namespace IxmeZo.Seltaro.QtCreator {
    [Guid("CCE2AA62-7C50-40c8-89AC-5526FB3C3AFF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IXmlToQt {
        void AuroraCreateQtMovieFromXmlString(string folderName, string xml);
        void K2CreateQtMovieFromXmlString(string folderName, string xml);
        void SummitCreateQtMovieFromXmlString(string folderName, string xml);

        void AuroraCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void K2CreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);
        void SummitCreateQtMovieFromXml(string folderName, XmlDocument xmlDoc);

        void FakeQt();
    }
}

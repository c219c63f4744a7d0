// Stand-in for the maker's WPF widget library (install-token clipboard), written from this project's calls.
using System.IO;
using System.Windows;

namespace BravelyAccount
{
    /// <summary>Clipboard content for a secret: the text, marked so Windows keeps it out of clipboard history and cloud sync.</summary>
    public static class InstallTokenClipboard
    {
        public static DataObject Private(string text)
        {
            var data = new DataObject(DataFormats.UnicodeText, text);
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
            return data;
        }
    }
}

/*
 * Plain record classes for clips, track items and groups. A track item points to its clip and its
 * track by integer index, not by object reference, and keeps references to its XmlElement nodes. A
 * group stores its ID and the first track item added to it.
 */
using System.Windows.Forms;
using System.Xml;
using ScriptPortal.MediaSoftware;
using ScriptPortal.MediaSoftware.Archive;
using ScriptPortal.Vegas;

namespace VegasScripts
{
    public class ClipInfo
    {
        public string filePath;
        public string masterClipID;
        public string[] mediaSourceIDs;
        public int[] channels;
        public int trackCount;
        public bool is51surround;

        public ClipInfo(string filePath)
        {
            this.filePath = filePath;
            // Fixed capacity: there is room for 100 source IDs and 20 channel counts, and any
            // index past these throws IndexOutOfRangeException.
            this.mediaSourceIDs = new string[100];
            this.channels = new int[20];
            // Every channel count starts at 1, so an entry that is never set reads as 1 rather
            // than 0.
            InitIntArray(channels);
        }

        static void InitIntArray(int[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = 1;
            }
        }
    }

    public class TrackItemInfo
    {
        public int clipIdx;
        public int trackIdx;
        public long start;
        public string trackItemID;
        public XmlElement eltTrackItem;
        public XmlElement eltComponentChain;
        public TrackItemInfo(int clipIdx, int trackIdx, long startPoint)
        {
            this.clipIdx = clipIdx;
            this.trackIdx = trackIdx;
            this.start = startPoint;
        }
    }

    public class GroupInfo
    {
        public string groupID;
        public TrackItemInfo firstItem;

        public GroupInfo(string groupID, TrackItemInfo firstItem)
        {
            this.groupID = groupID;
            this.firstItem = firstItem;
        }
    }
}

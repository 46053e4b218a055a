/*
 * Describes a clip for AAF writing: its name, path, duration, timecode, UMIDs and a track list
 * created on first add. EditRateInfo maps a floating-point frame rate to a fixed
 * numerator/denominator pair taken from a built-in table.
 */
using ScriptPortal.MediaSoftware.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VegasScripts;

namespace AafWriterWrapper
{
  public class Clip
  {
    List<Track> tracks;
    private string path;

    public string Name { get; set; }
    public string Path
    {
      // Returns a file URI built from the stored path, or null for an empty path, set from a null
      // value.
      get
      {
        // new Uri throws UriFormatException for a relative path, because it needs absolute text.
        if (!string.IsNullOrEmpty(path))
          return new Uri(path).AbsoluteUri;
       
        return null;
      }
      set
      {
        path = value == null ? "" : value;
      }
    }
    public string UnencodedPath
    {
      // Returns the raw stored text: null if Path was never set, and empty if it was set to null.
      get { return path; }
    }
    public long Duration { get; set; }
    public long StartTc { get; set; }
    public bool IsDropFrame { get; set; }
    public UInt32 mediaID { get; set; }

    public UMID MaterialUMID { get; set; }
    public byte[] GetMaterialUMIDBytes()
    {
      return MaterialUMID == null ? null : MaterialUMID.ToByteArray();
    }
    public UMID SourceUMID { get; set; }
    public byte[] GetSourceUMIDBytes()
    {
      return SourceUMID == null ? null : SourceUMID.ToByteArray();
    }
    public EditRateInfo editRateInfo;

    public void AddTrack(Track t)
    {
      if (tracks == null) tracks = new List<Track>();
      tracks.Add(t);
    }
    public Track GetTrack(UInt32 id)
    {
      // Returns null rather than throwing for an index past the end, or for any index before the
      // first AddTrack.
      if (tracks == null || tracks.Count <= id) return null;
      return tracks[(Int32)id];
    }
    /// <summary>
    /// Zero if no track was ever added.
    /// </summary>
    public Int32 GetTracksCount()
    {
      return tracks == null ? 0 : tracks.Count;
    }
  }

  public class EditRateInfo
  {
    public readonly double editRate;
    public readonly UInt32 editRateNum;
    public readonly UInt32 editRateDenom;

    /// <summary>
    /// The constructor is private, so the entries of the table below are the only instances.
    /// </summary>
    EditRateInfo(double editRate, UInt32 editRateNum, UInt32 editRateDenom)
    {
      this.editRate = editRate;
      this.editRateNum = editRateNum;
      this.editRateDenom = editRateDenom;
    }

    /// <summary>
    /// Matches by exact double equality, so only listed values succeed. 29.97 gives 30000/1001,
    /// while 29.97002997 or any unlisted rate makes Single throw InvalidOperationException.
    /// </summary>
    public static EditRateInfo GetEditRateInfo(double editRate)
    {
      return editRates.Single(a => a.editRate == editRate);
    }

    readonly static List<EditRateInfo> editRates = new List<EditRateInfo>()
    {
        new EditRateInfo( 0.0, 0, 12),
              new EditRateInfo(12.0, 12, 1),
              new EditRateInfo(12.5, 25, 2),
              new EditRateInfo(14.985, 30000, 2002),
              new EditRateInfo(15.0, 15, 1),
              new EditRateInfo(23.976, 24000, 1001),
              new EditRateInfo(24.0, 24, 1),
              new EditRateInfo(25.0, 25, 1),
              new EditRateInfo(29.97, 30000, 1001),
              new EditRateInfo(30.0, 30, 1),
              new EditRateInfo(50.0, 50, 1),
              new EditRateInfo(59.94, 60000, 1001),
      
    };
  }
}

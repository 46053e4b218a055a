/*
 * Reads AAF files through a native helper library and turns the results into managed objects.
 * AafFile opens and parses a file in its constructor and keeps the native context handle that
 * comes back. It forwards each query to one shared AafParser, which holds no per-file state and
 * receives that handle on every call. Clips, markers, timecode and tracks are rebuilt from native
 * calls on every request, so repeated calls return new lists. The required order is open, parse
 * clips, parse composition, query, and then Dispose, which closes the handle once and sets it to
 * zero.
 */
using ScriptPortal.MediaSoftware.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AafParserWrapper
{
  public class AafFile : IDisposable
  {
    /// <summary>
    /// Holds the native entry points and the conversion logic. One instance, created on first
    /// access to Instance, serves every AafFile because all per-file state travels in the context
    /// argument. Wherever a native call returns a status, the code treats zero as success.
    /// </summary>
    class AafParser
    {
      #region interface with native code
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      private static extern UInt32 OpenAafFile([MarshalAs(UnmanagedType.LPWStr)] string fileName, out IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern void CloseFile(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 IsProToolsFile(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 ParseClips(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 ParseComposition(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetNumClips(IntPtr context);
      /// <summary>
      /// Each string getter fills a caller-supplied StringBuilder up to the given size. Every
      /// caller passes 1024, which matches the capacity the builder was created with.
      /// </summary>
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 LoadClipPath(UInt32 index, StringBuilder path, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 LoadClipName(UInt32 index, StringBuilder name, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 LoadClipID(UInt32 index, StringBuilder id, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 LoadClipType(UInt32 index, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetClipIsVideo(UInt32 clipIndex, UInt32 trackIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetNumMarkers(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetMarkerText(UInt32 index, StringBuilder text, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern long GetMarkerPosition(UInt32 index, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern void GetTimeCode(out UInt32 pStartTC, out UInt32 pFrameRate, out Int32 pfDrop, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetNumTracks(IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetNumEvents(Int32 trackIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetTrackType(Int32 trackIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern double GetTrackEditRate(Int32 trackIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int64 GetEventLen(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int64 GetEventInPoint(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int64 GetTransitionCutPoint(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEventSlot(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEventPhysicalNumber(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 IsEventFiller(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 IsEventTransition(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 IsEventEffect(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEffectType(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEffectParamCount(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern double GetEffectParam(Int32 trackIndex, Int32 eventIndex, Int32 paramIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEffectKeyFrameCount(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int64 GetEffectKeyFrame(Int32 trackIndex, Int32 eventIndex, Int32 kfIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CallingConvention = CallingConvention.Cdecl)]
      static extern Int32 GetEffectNumInputs(Int32 trackIndex, Int32 eventIndex, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetEffectElementId(Int32 trackIndex, Int32 eventIndex, Int32 elementIndex, StringBuilder ID, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetEventName(Int32 trackIndex, Int32 eventIndex, StringBuilder name, Int32 size, IntPtr context);
      [DllImport("ProjectInterchangeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
      static extern UInt32 GetEventId(Int32 trackIndex, Int32 eventIndex, StringBuilder ID, Int32 size, IntPtr context);
      #endregion
      private static AafParser theParser;
      private AafParser() { }
      /// <summary>
      /// Builds one clip from three string lookups plus a type value and per-track flags. A nonzero
      /// status from the path, name or ID lookup returns null, and GetClips stores that null in its
      /// list. One StringBuilder is reused, so each lookup overwrites the previous text after that
      /// text has been copied out.
      /// </summary>
      private Clip LoadClip(UInt32 index, IntPtr context)
      {
        Clip newClip = new Clip();
        StringBuilder result = new StringBuilder(1024);
        if (LoadClipPath(index, result, 1024, context) != 0)
          return null;
        // The native path comes back URL-encoded; it is decoded here, and a literal '+' in the
        // path stays as it is.
        newClip.Path = Uri.UnescapeDataString(result.ToString());
        if (LoadClipName(index, result, 1024, context) != 0)
          return null;
        newClip.Name = result.ToString();
        if (LoadClipID(index, result, 1024, context) != 0)
          return null;
        newClip.Id = result.ToString();
        UInt32 clipType = LoadClipType(index, context);
        // Bit 1 marks video and bit 2 marks audio. A type of 3 sets both flags, and a type of 2
        // sets only HasAudio.
        newClip.HasAudio = (clipType & 2) != 0;
        newClip.HasVideo = (clipType & 1) != 0;

        // Walks track indexes until the native call returns a negative value. Each result packs a
        // track ID and a video flag as ID * 2 + flag, so 5 gives track 2 as video and 4 gives
        // track 2 as not video.
        for (UInt32 trackIndex = 0; ; trackIndex++)
        {
          Int32 val;
          if ((val = GetClipIsVideo(index, trackIndex, context)) < 0) break;
          Int32 trackID = val / 2;
          newClip.AppendTrackType((val % 2 == 1), trackID);
        }

        return newClip;
      }
      /// <summary>
      /// Reads each marker's position first and then its text. A marker whose text lookup fails is
      /// dropped, so the list can be shorter than the native count.
      /// </summary>
      public List<Marker> LoadMarkers(IntPtr context)
      {
        UInt32 numMarkers = GetNumMarkers(context);
        List<Marker> newMarkers = new List<Marker>((Int32)numMarkers);
        StringBuilder result = new StringBuilder(1024);
        for (UInt32 ii = 0; ii < numMarkers; ii++)
        {
          Marker marker = new Marker();
          marker.Position = GetMarkerPosition(ii, context);
          if (GetMarkerText(ii, result, 1024, context) == 0)
          {
            marker.Message = result.ToString();
            newMarkers.Add(marker);
          }

        }
        return newMarkers;
      }

      /// <summary>
      /// Builds every track with its events in native order. An event's type is chosen by testing
      /// filler, then transition, then effect, and anything else is read as a named event; that
      /// order decides the type if more than one test would succeed. Skipped events leave no
      /// placeholder, so positions in a track's list may differ from native event indexes.
      /// </summary>
      public List<Track> LoadTracks(IntPtr context)
      {
        Int32 numTracks = (Int32)GetNumTracks(context);
        List<Track> newTracks = new List<Track>(numTracks);
        for (Int32 trackIndex = 0; trackIndex < numTracks; trackIndex++)
        {
          Track newTrack = new Track();
          Int32 numEvents = (Int32)GetNumEvents(trackIndex, context);
          newTrack.isVideo = GetTrackType(trackIndex, context) != 0;
          newTrack.editRate = GetTrackEditRate(trackIndex, context);
          for (Int32 eventIndex = 0; eventIndex < numEvents; eventIndex++)
          {
            Event newEvent;
            if (IsEventFiller(trackIndex, eventIndex, context) != 0)
            {
              newEvent = new Filler();
            }
            else if (IsEventTransition(trackIndex, eventIndex, context) != 0)
            {
              newEvent = new Transition();
              (newEvent as Transition).CutPoint = GetTransitionCutPoint(trackIndex, eventIndex, context);
            }
            else if (IsEventEffect(trackIndex, eventIndex, context) != 0)
            {
              EffectType type = (EffectType)Enum.ToObject(typeof(EffectType), GetEffectType(trackIndex, eventIndex, context));
              // An effect of type EFFECT_UNKOWN is skipped entirely, including its duration. Any
              // other integer passes through Enum.ToObject, even one that EffectType does not
              // name.
              if (type == EffectType.EFFECT_UNKOWN) continue;
              newEvent = new Effect();
              (newEvent as Effect).Type = type;
              {
                Int32 numParams = GetEffectParamCount(trackIndex, eventIndex, context);
                for (Int32 ii = 0; ii < numParams; ii++)
                  (newEvent as Effect).AddParameter(GetEffectParam(trackIndex, eventIndex, ii, context));
              }
              {
                Int32 numKF = GetEffectKeyFrameCount(trackIndex, eventIndex, context);
                for (Int32 ii = 0; ii < numKF; ii++)
                  (newEvent as Effect).AddKeyFrame(GetEffectKeyFrame(trackIndex, eventIndex, ii, context));
              }
              Int32 numInputs = GetEffectNumInputs(trackIndex, eventIndex, context);
              StringBuilder inputId = new StringBuilder(1024);
              // The same builder is reused for every input. Inputs whose ID lookup fails are left
              // out, so Inputs can hold fewer entries than numInputs.
              for (Int32 ii = 0; ii < numInputs; ii++)
                if (GetEffectElementId(trackIndex, eventIndex, ii, inputId, 1024, context) == 0)
                  (newEvent as Effect).AddInputId(inputId.ToString());
            }
            else
            {
              newEvent = new NamedEvend();
              StringBuilder result = new StringBuilder(1024);
              // A named event is dropped if either its name or its ID cannot be read. In that case
              // none of its other fields are fetched.
              if (GetEventName(trackIndex, eventIndex, result, 1024, context) != 0) continue;
              (newEvent as NamedEvend).Name = result.ToString();
              if (GetEventId(trackIndex, eventIndex, result, 1024, context) != 0) continue;
              (newEvent as NamedEvend).Id = result.ToString();
              (newEvent as NamedEvend).TrackNumber = GetEventSlot(trackIndex, eventIndex, context);
              (newEvent as NamedEvend).InPoint = GetEventInPoint(trackIndex, eventIndex, context);
              (newEvent as NamedEvend).PhysicalNumber = GetEventPhysicalNumber(trackIndex, eventIndex, context);
            }
            // Duration is read for every kept event, whatever its type, after the type-specific
            // fields have been set.
            newEvent.Duration = GetEventLen(trackIndex, eventIndex, context);
            newTrack.AddEvent(newEvent);
          }
          newTracks.Add(newTrack);
        }
        return newTracks;
      }
      /// <summary>
      /// Returns IntPtr.Zero instead of throwing when the native open fails. ParseFile then turns
      /// that zero into an ArgumentNullException.
      /// </summary>
      public IntPtr OpenAafFile(string name)
      {
        IntPtr newfileContext;
        return OpenAafFile(name, out newfileContext) == 0 ? newfileContext : IntPtr.Zero;
      }
      /// <summary>
      /// Clips are parsed before the composition. A nonzero status from either step throws
      /// InvalidOperationException with no further detail.
      /// </summary>
      public void ParseFile(IntPtr context)
      {
        if (context == IntPtr.Zero)
          throw new ArgumentNullException();
        if (ParseClips(context) != 0)
          throw new InvalidOperationException();
        if (ParseComposition(context) != 0)
          throw new InvalidOperationException();
      }
      /// <summary>
      /// Throws on a zero context. The returned list has one entry per native clip, and an entry is
      /// null where LoadClip could not read the clip.
      /// </summary>
      public List<Clip> GetClips(IntPtr context)
      {
        if (context == IntPtr.Zero)
          throw new ArgumentNullException();
        UInt32 numClips = GetNumClips(context);
        List<Clip> ret = new List<Clip>((Int32)numClips);
        for (UInt32 ii = 0; ii < numClips; ii++)
          ret.Add(LoadClip(ii, context));
        return ret;
      }
      public Int32 IsPTGenerated(IntPtr context)
      {
        if (context != IntPtr.Zero)
          return IsProToolsFile(context);
        throw new ArgumentNullException();
      }
      public void CloseAafFile(IntPtr context)
      {
        if (context != IntPtr.Zero)
          CloseFile(context);
      }
      /// <summary>
      /// Unlike GetClips, this method does not check for a zero context before passing it to the
      /// native call. The unsigned native frame rate is stored in a double property.
      /// </summary>
      public TimeCodeInfo LoadTimeCode(IntPtr context)
      {
        UInt32 startTc;
        UInt32 frameRate;
        Int32 fDrop;
        GetTimeCode(out startTc, out frameRate, out fDrop, context);
        TimeCodeInfo info = new TimeCodeInfo();
        info.Drop = (fDrop != 0);
        info.StartTc = startTc;
        info.FrameRate = frameRate;
        return info;
      }
      public static AafParser Instance { get { if (theParser == null) theParser = new AafParser(); return theParser; } }
    }
    /// <summary>
    /// Nonzero from a successful open until Dispose sets it back to IntPtr.Zero.
    /// </summary>
    IntPtr context;
    
    /// <summary>
    /// If parsing throws, the opened native context is closed before the exception leaves.
    /// </summary>
    public AafFile(string fileName)
    {
      // If the open fails, this is IntPtr.Zero. ParseFile then throws, and the Dispose in the
      // catch finds nothing to close.
      context = AafParser.Instance.OpenAafFile(fileName);
      try
      {
        AafParser.Instance.ParseFile(context);
      }
      catch
      {
        Dispose();
        throw;
      }
    }
    public bool IsPTFile()
    {
      return AafParser.Instance.IsPTGenerated(context) != 0;
    }
    public List<Clip> GetClips()
    {
      return AafParser.Instance.GetClips(context);
    }
    public List<Marker> GetMarkers()
    {
      return AafParser.Instance.LoadMarkers(context);
    }
    public TimeCodeInfo GetTimeCode()
    {
      return AafParser.Instance.LoadTimeCode(context);
    }
    public List<Track> GetTracks()
    {
      return AafParser.Instance.LoadTracks(context);
    }
    #region IDisposable Members

    /// <summary>
    /// A second call does nothing because the handle is zeroed after closing. Once disposed,
    /// IsPTFile and GetClips throw ArgumentNullException, while GetMarkers, GetTimeCode and
    /// GetTracks pass the zero handle to the native library.
    /// </summary>
    public void Dispose()
    {
      if (context != IntPtr.Zero)
      {
        AafParser.Instance.CloseAafFile(context);
        context = IntPtr.Zero;
      }
    }

    #endregion
  }
  public class Clip
  {
    /// <summary>
    /// Maps a track ID to a boxed bool video flag. Appending an ID that is already present
    /// overwrites its flag.
    /// </summary>
    private Hashtable trackType = new Hashtable();

    public string Path { get; set; }
    public string Name { get; set; }
    public string Id { get; set; }
    public bool HasAudio { get; set; }
    public bool HasVideo { get; set; }
    public void AppendTrackType(bool type, Int32 trackID)
    {
      trackType[trackID] = type;
    }
    /// <summary>
    /// For an ID that was never appended, the Hashtable returns null, and unboxing that null to
    /// bool throws NullReferenceException.
    /// </summary>
    public bool IsTrackVideo(Int32 index)
    {
      return (bool)(trackType[index]);
    }
    /// <summary>
    /// Returns the live table itself, so changes made by a caller affect this clip.
    /// </summary>
    public IDictionary GetTrackTypes()
    {
      return trackType;
    }
  }
  public class Marker
  {
    public string Message {get; set;}
    public Int64 Position {get; set;}
  }
  public class TimeCodeInfo
  {
    public UInt32 StartTc { get; set; }
    public double FrameRate { get; set; }
    public bool Drop { get; set; }
  }
  public class Event
  {
    public Int64 Duration { get; set; }
  }
  public class Filler : Event
  {
  }
  public class NamedEvend : Event
  {
    public string Name { get; set; }
    public string Id { get; set; }
    public Int32 TrackNumber { get; set; }
    public Int32 PhysicalNumber { get; set; }
    public Int64 InPoint { get; set; }
  }
  public class Transition : Event
  {
    public Int64 CutPoint { get; set; }
  }
  /// <summary>
  /// The three lists are created with the object and exposed directly. The Add methods only append,
  /// in the order the parser reads the values.
  /// </summary>
  public class Effect : Event
  {
    public EffectType Type { get; set; }
    List<double> parameters = new List<double>();
    List<Int64> keyframes = new List<Int64>();
    List<string> inputIds = new List<string>();
    public List<double> Parameters { get { return parameters; } }
    public void AddParameter(double par)
    {
      parameters.Add(par);
    }
    public List<Int64> KeyFrames { get { return keyframes; } }
    public void AddKeyFrame(Int64 frame)
    {
      keyframes.Add(frame);
    }
    public List<string> Inputs { get { return inputIds; } }
    public void AddInputId(string id)
    {
      inputIds.Add(id);
    }
  }

  public class Track
  {
    /// <summary>
    /// Stays null until the first AddEvent. For a track with no events, Events returns null and the
    /// indexer throws, while NumEvents reports 0.
    /// </summary>
    List<Event> events;
    public bool isVideo { get; set; }
    public double editRate { get; set; }
    public List<Event> Events { get { return events; } }
    public void AddEvent(Event e)
    {
      if (events == null) events = new List<Event>();
      events.Add(e);
    }
    public Event this[int i]
    {
      get
      {
        return Events[i];
      }
      set
      {
        Events[i] = value;
      }
    }
    public int NumEvents()
    {
      return events != null ? events.Count : 0;
    }
  }
}

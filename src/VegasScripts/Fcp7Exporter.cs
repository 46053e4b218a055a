/*
 * Builds an xmeml version 5 document from a Vegas project and writes it to disk. The constructor
 * creates the project root and a sequence that is filled while still detached. Callers then add
 * bins, media clips, sequence items, markers and regions, and Export attaches the sequence and
 * saves the file, so it must be called last. Each timeline event becomes one clipitem per output
 * track, with transitionitems for fades and filters for speed, levels, pan, opacity and pan/crop.
 * The tracks map, the exportedFiles list and the shared XmlDocument carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using ScriptPortal.Vegas;
using System.Collections;
using ProjectInterchange.Resources.Fcp7Export;
using System.Text.RegularExpressions;

namespace VegasScripts
{
	public partial class Fcp7Exporter : IExporter
	{
		/// <summary>
		/// Appending the sequence here places it after every bin and clip added so far under the
		/// project's children. Then the whole document, including the xml processing instruction
		/// from the constructor, is serialized as UTF-8 to outputFile.
		/// </summary>
		public void Export ()
		{
			//Add sequence item here
			eltChildren.AppendChild (eltSequence);
						
			// XmlTextWriter opened on a path creates the file, or overwrites it if it exists.
			// Close flushes the output and releases the file.
			System.Xml.XmlTextWriter writer = new XmlTextWriter (outputFile, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.Indentation = 1;
			writer.IndentChar = '\t';
			doc.WriteTo (writer);
			writer.Close ();
		}

		/// <summary>
		/// One output track in the sequence: its XML track element plus every timeline event
		/// already placed on it. AddSequenceItem uses it to decide whether another event can share
		/// the track.
		/// </summary>
		class TrackInfo
		{
			public readonly XmlElement eltTrack;
			
			List<TrackEvent> events = new List<TrackEvent> ();
			
			public TrackInfo (XmlElement eltTrack)
			{
				this.eltTrack = eltTrack;
			}
			
			/// <summary>
			/// Returns true when the event overlaps in time an event on this output track that came
			/// from a different source track, or when the same event is already on it. Overlaps
			/// between events from the same source track, such as crossfades, do not block sharing.
			/// </summary>
			public bool EventOverlaps (TrackEvent trackEvent)
			{
				foreach (TrackEvent ev in events) {
					// Half-open interval test: events at 0–100 and 100–200 do not overlap, because
					// the second starts exactly where the first ends.
					if (!(trackEvent.Start >= ev.End || trackEvent.End <= ev.Start)) {
						// Matching the event itself matters for multichannel audio. When the
						// second channel of an event probes the output track that already holds
						// its first channel, this returns true and the probe moves on to a fresh
						// track.
						if (trackEvent.Track != ev.Track || trackEvent == ev) {
							return true;
						}
					}
				}
				return false;
			}
			
			public void AddEvent (TrackEvent trackEvent)
			{
				events.Add (trackEvent);
			}
		}
		
		/// <summary>
		/// Output tracks keyed by an integer slot that starts at the source track's Index. Video
		/// and audio share the same key space, and trackCompatibleWithEvent keeps them from mixing.
		/// </summary>
		Dictionary<int, TrackInfo> tracks = new Dictionary<int, TrackInfo> ();
		/// <summary>
		/// The one document that every Export helper creates elements in. Elements built by
		/// doc.CreateElement stay detached until a caller inserts them.
		/// </summary>
		private XmlDocument doc = null;
		private XmlElement root;
		/// <summary>
		/// The project's children element: the root for bins and clips and the final parent of the
		/// sequence.
		/// </summary>
		private XmlElement eltChildren;
		/// <summary>
		/// Built in the constructor but attached only by Export.
		/// </summary>
		private XmlElement eltSequence;
		private XmlElement eltSeqMedia;
		private XmlElement eltSeqMediaVideo;
		private XmlElement eltSeqMediaAudio;
		/// <summary>
		/// Used as the clip frame rate whenever the stream is not video, for example audio clips
		/// and media without a video stream.
		/// </summary>
		private double projectFrameRate;
		/// <summary>
		/// Written as the sequence start timecode. It is also the value the constructor parses from
		/// the fixed string.
		/// </summary>
		private Timecode sequenceStartTimecode;
		private LogCallback log;
		private readonly string outputFile;

		/// <summary>
		/// File ids whose full file element has already been written. ExportFile checks it so that
		/// later references carry only the id.
		/// </summary>
		private List<string> exportedFiles = new List<string> ();

		/// <summary>
		/// Sets up the document skeleton in the order xmeml expects: processing instruction, xmeml
		/// root, project name and children, then the sequence's name, duration, rate, timecode,
		/// in/out and media with video format and an empty audio node.
		/// </summary>
		public Fcp7Exporter (string outputFile, Vegas vegas, Project project, LogCallback log, Action createUndoBlock, Action disposeUndoBlock)
		{
			this.outputFile = outputFile;
			this.log = log;
			// Parsed against the project so that the frame count follows the project's timecode
			// settings.
			sequenceStartTimecode = ProjectTimecode.FromString (project, "01:00:00;00");
			EnvelopeRemap.SetLogCallback (this.log);
			doc = new XmlDocument ();
			// Written as a processing instruction so that WriteTo emits the XML declaration
			// without an encoding attribute.
			XmlProcessingInstruction eltXmlVer = doc.CreateProcessingInstruction ("xml", "version=\"1.0\"");
			doc.AppendChild (eltXmlVer);
			root = doc.CreateElement ("xmeml");
			root.SetAttribute ("version", "5");
			doc.AppendChild (root);
			// An empty title falls back to separate default names for the project and the
			// sequence. Otherwise both use the title, which is also the sequence id attribute.
			string projName = project.Summary.Title.Length == 0 ? "Untitled Project 1" : project.Summary.Title;
			string sequenceName = project.Summary.Title.Length == 0 ? "Sequence 1" : project.Summary.Title;
			XmlElement eltProject = XmlHelper.AddChild (root, "project");
			XmlHelper.ChildString (eltProject, "name", projName);
			eltChildren = XmlHelper.AddChild (eltProject, "children");
			
			// Created detached: clipitems, markers and regions are added to it before it becomes
			// part of the tree in Export.
			eltSequence = doc.CreateElement ("sequence");
			eltSequence.SetAttribute ("id", sequenceName);
			XmlHelper.ChildString (eltSequence, "updatebehavior", "add");
			XmlHelper.ChildString (eltSequence, "name", sequenceName);			
			// Duration is the project length in frames at the project rate.
			XmlHelper.ChildString (eltSequence, "duration", project.Length.FrameCount.ToString ());
			ExportFrameRate (eltSequence, project.Video.FrameRate, frameRatePropertyOrder.Normal);
			ExportStartTC (eltSequence, project.Video.FrameRate, sequenceStartTimecode, frameRatePropertyOrder.Normal);
			// -1 for in and out means no in/out points are marked on the sequence.
			XmlHelper.ChildString (eltSequence, "in", "-1");
			XmlHelper.ChildString (eltSequence, "out", "-1");
			
			eltSeqMedia = XmlHelper.AddChild (eltSequence, "media");
			eltSeqMediaVideo = XmlHelper.AddChild (eltSeqMedia, "video");
			// The format node is filled from the project video settings and, when one exists, from
			// the first real video event's codec.
			ExportProjectVideoFormat (eltSeqMediaVideo, project);
			eltSeqMediaAudio = XmlHelper.AddChild (eltSeqMedia, "audio");
			projectFrameRate = project.Video.FrameRate;
		}
		
		/// <summary>
		/// The parent element name ("video" or "audio") is the only record of an output track's
		/// media type, so an event fits only under the matching node.
		/// </summary>
		bool trackCompatibleWithEvent (XmlElement eltTrack, TrackEvent trackEvent)
		{
			return (eltTrack.ParentNode.Name == "video" && trackEvent.IsVideo ()) 
				|| (eltTrack.ParentNode.Name == "audio" && trackEvent.IsAudio ());
		}

		/// <summary>
		/// Logs track features that the export cannot reproduce: solo, a surround front/back pan,
		/// and a mute envelope. The track data is still exported.
		/// </summary>
		private void TrackLogIgnored (Track track)
		{
			if (track.Solo) {
				log (string.Format (Fcp7ExportRes.IgnoreLogTrackSolo, track.DisplayIndex));
			}
			// A PanY of 0, 1 or -1 is treated as a plain value. Anything in between counts as a
			// surround position and is logged.
			if (track.IsAudio () && ((AudioTrack)track).PanY != 0f && ((AudioTrack)track).PanY != 1f && ((AudioTrack)track).PanY != -1f) {
				log (string.Format (Fcp7ExportRes.IgnoreLogTrackSurroundPan, track.DisplayIndex));
			}
			if (track.Envelopes.FindByType (EnvelopeType.Mute) != null) {
				log (string.Format (Fcp7ExportRes.IgnoreLogTrackMuteEnvelope, track.DisplayIndex));
			}
		}

		/// <summary>
		/// Only the active take is exported, so an event with more than one take is logged.
		/// </summary>
		private void EventLogIgnored (TrackEvent trackEvent)
		{
			if (trackEvent.Takes.Count > 1) {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventTakes, trackEvent.Start, trackEvent.Track.DisplayIndex));
			}
		}
		
		/// <summary>
		/// Places one timeline event on one or more output tracks, creates a clipitem for each with
		/// its fades, filters and links, and records the event so later events avoid it. A video
		/// event uses one pass; an audio event uses one pass per channel it plays.
		/// </summary>
		public void AddSequenceItem (int trackEventIndex, TrackEvents trackEvents)
		{
			int trackIdxStart = 0;
			int trackIdxEnd = 1;

			TrackEvent trackEvent = trackEvents[trackEventIndex];
			
			EventLogIgnored (trackEvent);

			// Runs the track-level checks only once per source track, when its first event is
			// handled.
			if (trackEvent.Track.Events[0] == trackEvent) {
				TrackLogIgnored (trackEvent.Track);
			}

			// For audio the loop covers the event's channel range. For example, first channel 0
			// and channel count 2 give trackIdx 0 and 1, one output track each.
			if (trackEvent.IsAudio ()) {
				trackIdxStart = VegasCommon.GetAudioEventFirstChannelIndex ((AudioEvent)trackEvent);
				trackIdxEnd = trackIdxStart + VegasCommon.GetAudioEventChannelCount ((AudioEvent)trackEvent);
			}
			
			// trackIdx is the source channel; iterInTracks is the 0-based pass number, which
			// offsets the starting slot and numbers the clip ids.
			for (int trackIdx = trackIdxStart, iterInTracks = 0; trackIdx < trackIdxEnd; trackIdx++, iterInTracks++) {
				XmlElement eltCurrentTrack = null;
				// Probing starts at the source track index plus the pass number and steps up past
				// any slot whose track overlaps this event or has the wrong media type. Example:
				// an audio event on track index 2 tries slot 2; if slot 2 holds a video track, it
				// tries 3.
				int trackIdxUnpacked = trackEvents[trackEventIndex].Track.Index + iterInTracks;
				while (tracks.ContainsKey (trackIdxUnpacked) && 
					(tracks[trackIdxUnpacked].EventOverlaps (trackEvents[trackEventIndex]) || 
					!trackCompatibleWithEvent (tracks[trackIdxUnpacked].eltTrack, trackEvents[trackEventIndex])))
				{
					trackIdxUnpacked++;
				}
				
				// A free slot gets a new track element appended under the sequence's video or
				// audio node, so the XML track order follows the order slots are first taken.
				if (!tracks.ContainsKey (trackIdxUnpacked)) {
					eltCurrentTrack = XmlHelper.AddChild (trackEvents[trackEventIndex].IsVideo () ? eltSeqMediaVideo : eltSeqMediaAudio, "track");
					tracks[trackIdxUnpacked] = new TrackInfo (eltCurrentTrack);
				} else {
					eltCurrentTrack = tracks[trackIdxUnpacked].eltTrack;
				}
				// Recorded before the clipitem is built so that later passes for the same event
				// see it through EventOverlaps.
				tracks[trackIdxUnpacked].AddEvent (trackEvents[trackEventIndex]);
				
				// Filters are added after the clipitem exists because each is inserted before its
				// sourcetrack child.
				XmlElement eltClip = ExportSequenceClipItem (eltCurrentTrack, trackEventIndex, trackEvents, iterInTracks);
				
				//Export filters
				if (trackEvents[trackEventIndex].IsAudio ()) {
					// trackIdx here is the source channel index, which ExportAudioPan uses to
					// choose the pan for that channel.
					ExportAudioFilters (eltClip, (AudioEvent)trackEvents[trackEventIndex], trackIdx);
				} else if (trackEvents[trackEventIndex].IsVideo ()) {
					ExportVideoFilters (eltClip, (VideoEvent)trackEvents[trackEventIndex], trackIdx);
				}
				
				//These must be done after the clipitem has been exported
				if (trackEvents[trackEventIndex].IsAudio ()) {
					// trackindex is 1-based in the output, so channel 0 is written as track 1.
					XmlHelper.ChildInt32 ((XmlElement)eltClip.GetElementsByTagName ("sourcetrack")[0], "trackindex", trackIdx + 1);
					// Passes after the first append their pass number to the id, for example base
					// id "clip.wav12345" becomes "clip.wav123451". These match the per-channel
					// link references built in ExportLink.
					eltClip.Attributes["id"].InnerText = eltClip.Attributes["id"].InnerText + (iterInTracks > 0 ? iterInTracks.ToString () : "");
				}
			}
			
		}

		/// <summary>
		/// Resolves a '/'-separated bin path to the children element that new items go into. A null
		/// or empty path gives the project's children. Example: "A/B" finds bin A among the
		/// project's children, then bin B inside A's children, and returns B's children.
		/// </summary>
		private XmlElement GetParentFromBinPath (string binPath)
		{
			XmlElement current = eltChildren;
			if ((binPath == null) || (binPath == string.Empty)) {
				return current;
			}

			char [] separator = {'/'};
			string [] binNames = binPath.Split (separator);
			
			foreach (string name in binNames) {
				// Processing stops at the first empty segment, so a trailing '/' adds nothing
				// after the last name.
				if (name == string.Empty) break;

				bool found = false;

				// Project-level children already hold the bins directly. Below that, each bin's
				// own children element has to be entered before searching.
				if (current != eltChildren) {
					current = current ["children"];
				}

				foreach (XmlElement lookUpBin in current.SelectNodes ("bin")) {
					if ((lookUpBin ["name"]).InnerText == name) {
						current = lookUpBin;
						found = true;
						break;
					}
				}
				
				// A missing bin name aborts the export, so parent bins must be added with AddBin
				// before anything inside them.
				if (!found) {
					throw new Exception (Fcp7ExportRes.ErrorNoBinElement);
				}
			}
			// Returns the children of the last bin found, which is where AddBin and AddMediaItem
			// append.
			return current ["children"];
		}
			
		/// <summary>
		/// Adds an empty bin under the bin named by parentBin. Its children element is what later
		/// calls reach through GetParentFromBinPath.
		/// </summary>
		public void AddBin (string parentBin, MediaBin bin)
		{
			XmlElement parent = GetParentFromBinPath (parentBin);
			XmlElement eltBin = XmlHelper.AddChild (parent, "bin");
			XmlHelper.ChildString (eltBin, "updatebehavior", "add");
			XmlHelper.ChildString (eltBin, "name", bin.Name);
			XmlHelper.AddChild (eltBin, "children");
		}
		
		/// <summary>
		/// Adds a master clip for one media item under the given bin: name, duration and rate,
		/// logging info, one media track per stream and channel, then markers and regions. The
		/// first clipitem that refers to each source file writes its full file element.
		/// </summary>
		public void AddMediaItem (string parentBin, Media mediaItem)
		{
			XmlElement parent = GetParentFromBinPath (parentBin);
			XmlElement eltClip = XmlHelper.AddChild (parent, "clip");
			// The id, name and masterclipid all use the file name with its extension. Sequence
			// clipitems reuse the same masterclipid so they resolve to this clip.
			eltClip.SetAttribute ("id", Path.GetFileName (mediaItem.FilePath));
			XmlHelper.ChildString (eltClip, "updatebehavior", "add");
			XmlHelper.ChildString (eltClip, "name", Path.GetFileName (mediaItem.FilePath));
			XmlHelper.ChildString (eltClip, "duration", mediaItem.Length.FrameCount.ToString ());
			// The rate comes from the first video stream when there is one, otherwise from the
			// project.
			double frameRate = projectFrameRate;
			if (mediaItem.HasVideo ()) {
				frameRate = ((VideoStream)mediaItem.Streams.GetItemByMediaType (MediaType.Video, 0)).FrameRate;
			}
			ExportFrameRate (eltClip, frameRate, frameRatePropertyOrder.Normal);
			XmlHelper.ChildString (eltClip, "in", "-1");
			XmlHelper.ChildString (eltClip, "out", "-1");
			XmlHelper.ChildString (eltClip, "masterclipid", Path.GetFileName (mediaItem.FilePath));
			// For a subclip the parent media file is recorded as subclipmasterid.
			if (mediaItem.IsSubclip ()) {
				Subclip subclip = (Subclip)mediaItem;
				XmlHelper.ChildString (eltClip, "subclipmasterid", Path.GetFileName (subclip.ParentMedia.FilePath));
				XmlHelper.ChildBoolean (eltClip, "ismasterclip", true);
			} else {
				XmlHelper.ChildBoolean (eltClip, "ismasterclip", true);
			}
			ExportLogInfoAndComment (eltClip, mediaItem.Comment);
			
			// Adds the nested media with a track and clipitem per stream and channel; ExportFile
			// inside it may write the full file description.
			ExportMediaTrack (eltClip, mediaItem);
			
			ExportMarkers (eltClip, mediaItem.Markers);
			ExportRegions (eltClip, mediaItem.Regions);
		}
		
		/// <summary>
		/// Sequence markers and regions go straight onto the sequence element, which is still
		/// detached until Export.
		/// </summary>
		public void AddSequenceMarker (Marker marker)
		{
			ExportMarker (eltSequence, marker);
		}
		
		public void AddSequenceRegion (Region region)
		{
			ExportRegion (eltSequence, region);
		}
		
		/// <summary>
		/// Builds a clipitem from a property table with keys parent, refElem (optional), stream,
		/// media, duration, frameRate, in, out, start, end, muted and id. The child elements are
		/// written in a fixed order, and later helpers insert file, filter, link and subclip nodes
		/// before named siblings in that order.
		/// </summary>
		private XmlElement ExportClipItem (Hashtable clipItemProps)
		{
			XmlElement eltClipItem = null;
			// The key's presence decides the placement. When refElem is present but null,
			// InsertBefore with a null reference appends at the end, the same as the first branch.
			if (!clipItemProps.ContainsKey ("refElem")) {
				eltClipItem = XmlHelper.AddChild ((XmlElement)clipItemProps["parent"], "clipitem");
			} else {
				eltClipItem = doc.CreateElement ("clipitem");				
				((XmlElement)clipItemProps["parent"]).InsertBefore (eltClipItem, (XmlElement)clipItemProps["refElem"]);
			}
			// id attribute = media file name plus the numeric id. Example: "shot.mov" with id 2
			// gives "shot.mov2".
			eltClipItem.SetAttribute ("id", Path.GetFileName (((Media)clipItemProps["media"]).FilePath) + ((int)clipItemProps["id"]).ToString ());
			XmlHelper.ChildString (eltClipItem, "name", Path.GetFileName (((Media)clipItemProps["media"]).FilePath));
			XmlHelper.ChildString (eltClipItem, "duration", (string)clipItemProps["duration"]);
			ExportFrameRate (eltClipItem, (double)clipItemProps["frameRate"], frameRatePropertyOrder.Normal);
			XmlHelper.ChildString (eltClipItem, "in", (string)clipItemProps["in"]);
			XmlHelper.ChildString (eltClipItem, "out", (string)clipItemProps["out"]);
			XmlHelper.ChildString (eltClipItem, "start", (string)clipItemProps["start"]);
			XmlHelper.ChildString (eltClipItem, "end", (string)clipItemProps["end"]);
			
			// Pixel aspect ratio, anamorphic and alpha type are written only for video streams.
			if (((MediaStream)clipItemProps["stream"]).MediaType == MediaType.Video) {
				ExportPAR (eltClipItem, ((VideoStream)clipItemProps["stream"]).PixelAspectRatio);
				XmlHelper.ChildString (eltClipItem, "alphatype", AlphaType2str (((VideoStream)clipItemProps["stream"]).AlphaChannel));
			}
			
			// A muted clip is written with enabled FALSE. Unmuted clips get no enabled element.
			if ((bool)clipItemProps["muted"]) {
				XmlHelper.ChildString (eltClipItem, "enabled", "FALSE");
			}
			
			XmlHelper.ChildString (eltClipItem, "masterclipid", Path.GetFileName (((Media)clipItemProps["media"]).FilePath));
			ExportLogInfoAndComment (eltClipItem, ((Media)clipItemProps["media"]).Comment);
			// The sourcetrack element is the anchor that file and filter elements are inserted
			// before, so it must exist before those helpers run.
			XmlHelper.ChildString (XmlHelper.AddChild (eltClipItem, "sourcetrack"), "mediatype",
				((MediaStream)clipItemProps["stream"]).MediaType.ToString ().ToLower ());
			
			if (((MediaStream)clipItemProps["stream"]).MediaType == MediaType.Video) {
				ExportFieldOrder (eltClipItem, ((VideoStream)clipItemProps["stream"]).FieldOrder);
			}
			
			// Subclip data is written last because it is positioned relative to elements that
			// already exist.
			if (((MediaStream)clipItemProps["stream"]).Parent.IsSubclip ()) {
				ExportSubClipInfo (eltClipItem, ((MediaStream)clipItemProps["stream"]));
			}
			return eltClipItem;
		}
		
		/// <summary>
		/// Adds subclipinfo with the trimmed frame counts at each end of the parent media, and a
		/// subclipmasterid naming the parent's file.
		/// </summary>
		private void ExportSubClipInfo (XmlElement eltClipItem, MediaStream stream)
		{
			// Placed before pixelaspectratio for video and before masterclipid for audio, the
			// first element that follows the subclip data in each case.
			XmlElement eltSubclipInfo = AddChildBefore (eltClipItem, "subclipinfo",
					(stream.MediaType == MediaType.Video) ? "pixelaspectratio" : "masterclipid");
			
			// Example: parent of 1000 frames with a subclip starting at 100 and lasting 300 gives
			// startoffset 100 and endoffset 1000 − 400 = 600. A zero offset is left out.
			long startOffset = ((Subclip)stream.Parent).Start.FrameCount;
			long endOffset = ((Subclip)stream.Parent).ParentMedia.Length.FrameCount
					- (startOffset + ((Media)((Subclip)stream.Parent)).Length.FrameCount);
			
			if (startOffset > 0) {
				XmlHelper.ChildString (eltSubclipInfo, "startoffset", startOffset.ToString ());
			}
			if (endOffset > 0) {
				XmlHelper.ChildString (eltSubclipInfo, "endoffset", endOffset.ToString ());
			}

			// Inserted before logginginfo, after masterclipid.
			AddChildBefore (eltClipItem, "subclipmasterid", "logginginfo").InnerText = Path.GetFileName (((Subclip)stream.Parent).ParentMedia.FilePath);
		}
		
		/// <summary>
		/// Builds the clipitem for one stream inside a master clip's media track and attaches its
		/// file element.
		/// </summary>
		private void ExportMediaClipItem (XmlElement eltParent, MediaStream stream, int id)
		{
			Hashtable clipProps = new Hashtable ();
			clipProps["parent"] = eltParent;
			clipProps["stream"] = stream;
			clipProps["media"] = stream.Parent;
			clipProps["duration"] = stream.Length.FrameCount.ToString ();
			clipProps["frameRate"] = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;
			// In a master clip the source range and the timeline range are the same: both run from
			// the stream offset to offset plus length.
			clipProps["in"] = stream.Offset.FrameCount.ToString ();
			clipProps["out"] = (stream.Offset.FrameCount + stream.Length.FrameCount).ToString ();
			clipProps["start"] = stream.Offset.FrameCount.ToString ();
			clipProps["end"] = (stream.Offset.FrameCount + stream.Length.FrameCount).ToString ();
			clipProps["muted"] = false;
			clipProps["id"] = id;
			XmlElement eltClipItem = ExportClipItem (clipProps);
			ExportFile (eltClipItem, stream);
		}
		
		/// <summary>
		/// Creates a transitionitem with rate, start, end and alignment. With a reference element
		/// it is inserted before it to keep the track ordered by time; otherwise it is appended.
		/// </summary>
		private XmlElement ExportTransitionItem (XmlElement eltParent, XmlElement eltRefElem, double frameRate,
				string start, string end, string alignment)
		{
			XmlElement eltTransItem = null;
			if (eltRefElem == null) {
				eltTransItem = XmlHelper.AddChild (eltParent, "transitionitem");
			} else {
				eltTransItem = doc.CreateElement ("transitionitem");
				eltParent.InsertBefore (eltTransItem, eltRefElem);
			}
			ExportFrameRate (eltTransItem, frameRate, frameRatePropertyOrder.Normal);
			XmlHelper.ChildString (eltTransItem, "start", start);
			XmlHelper.ChildString (eltTransItem, "end", end);
			XmlHelper.ChildString (eltTransItem, "alignment", alignment);
			return eltTransItem;
		}
		
		/// <summary>
		/// Returns the first clipitem or transitionitem on the track whose start frame is later
		/// than the event's start, or null, so that new items keep the track sorted by time. A
		/// clipitem whose start was written as -1 parses as -1 and never qualifies.
		/// </summary>
		private XmlElement GetSequenceClipItemRefElement (XmlElement eltSeqTrack, TrackEvent trackEvent)
		{
			for (XmlElement eltChild = (XmlElement)eltSeqTrack.FirstChild; eltChild != null;
					eltChild = (XmlElement)eltChild.NextSibling) {
				if (eltChild.Name == "clipitem" || eltChild.Name == "transitionitem") {
					if (long.Parse (eltChild["start"].InnerText) > trackEvent.Start.FrameCount) {
						return eltChild;
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Writes one event onto an output track as an optional fade-in transition, the clipitem,
		/// and an optional fade-out transition. All three are placed before the same reference
		/// element, so they stay in that order even when events arrive out of time order.
		/// </summary>
		private XmlElement ExportSequenceClipItem (XmlElement eltParent, int trackEventIndex, TrackEvents trackEvents, int chanInTrackIdx)
		{
			TrackEvent trackEvent = trackEvents[trackEventIndex];
			XmlElement eltClipItem;
			// Computed once before any insertion so that the fade-in, clip and fade-out all go in
			// front of the same later item.
			XmlElement eltRefElem = GetSequenceClipItemRefElement (eltParent, trackEvent);
			
			MediaStream stream = trackEvent.ActiveTake.MediaStream;
			// Audio streams take the project frame rate.
			double frameRate = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;

			// A crossfade after this event is detected by VegasCommon.TrackEventHasTransition on
			// this index. The fade-in check below uses the previous index for the crossfade before
			// it.
			bool fadeOutAfterEvent = trackEvent.FadeOut.Length.FrameCount > 0;
			bool crossfadeAfterEvent = VegasCommon.TrackEventHasTransition (trackEventIndex, trackEvents);
			
			// A fade-in becomes a transitionitem covering the fade's frames. Example: event start
			// 200 with a 30-frame fade gives start 200 and end 230.
			if (trackEvent.FadeIn.Length.FrameCount > 0) {
				bool crossfadeBeforeEvent = VegasCommon.TrackEventHasTransition (trackEventIndex - 1, trackEvents);

				string startFadeIn = trackEvent.Start.FrameCount.ToString();
				string endFadeIn = (trackEvent.Start.FrameCount + trackEvent.FadeIn.Length.FrameCount).ToString();
				string alignment;
				// Alignment is "start" for an event at frame 0, "center" for a crossfade from the
				// previous event or for any audio fade, and "start-black" for a video fade from
				// black.
				if (trackEvent.Start.FrameCount == 0) {
					alignment = "start";
				} else if (crossfadeBeforeEvent || stream.MediaType == MediaType.Audio) {
					alignment = "center";
				} else {
					alignment = "start-black";
				}
				XmlElement eltTransItem = ExportTransitionItem (eltParent, eltRefElem, frameRate, startFadeIn, endFadeIn, alignment);
				
				if (stream.MediaType == MediaType.Video) {
					ExportVideoTransitionEffect (eltTransItem, crossfadeBeforeEvent, trackEvent.FadeIn.Transition, trackEvent);
				} else {
					// Audio fades are all written as the 0 dB cross fade transition.
					ExportEffect (eltTransItem, "Cross Fade ( 0dB)", "KGAudioTransCrossFade0dB", null, "transition", stream.MediaType.ToString ().ToLower ());
				}
			}
						
			Hashtable clipItemProps = new Hashtable ();
			clipItemProps["parent"] = eltParent;
			clipItemProps["refElem"] = eltRefElem;
			clipItemProps["stream"] = stream;
			clipItemProps["media"] = trackEvent.ActiveTake.Media;
			clipItemProps["duration"] = trackEvent.Length.FrameCount.ToString ();
			clipItemProps["frameRate"] = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;
			clipItemProps["in"] = trackEvent.ActiveTake.Offset.FrameCount.ToString ();
			clipItemProps["out"] = (trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount).ToString ();
			// With a fade-in the clip start is written as -1, so its start is set by the
			// transition in front of it.
			clipItemProps["start"] = (trackEvent.FadeIn.Length.FrameCount > 0) ? "-1" : trackEvent.Start.FrameCount.ToString ();
			// The end is also -1 when a fade-out or crossfade follows, and a transition then marks
			// where the clip ends.
			clipItemProps["end"] = (!fadeOutAfterEvent && !crossfadeAfterEvent) 
				? trackEvent.End.FrameCount.ToString () : "-1";
			// Muting either the event or its whole track disables the clip.
			clipItemProps["muted"] = trackEvent.Mute || trackEvent.Track.Mute;
			// The event's hash code is the clipitem id suffix, and ExportLink builds its link
			// references from the same value.
			clipItemProps["id"] = trackEvent.GetHashCode ();
			
			eltClipItem = ExportClipItem (clipItemProps);
			
			// The sequence file element carries only an id, which matches the id ExportFile gives
			// the full description in the bin clip.
			XmlElement eltFile = AddChildBefore (eltClipItem, "file", "sourcetrack");
			
			// Links are inserted before fielddominance, so they need the clipitem's children to be
			// in place.
			ExportLinks (eltClipItem, trackEvent);
			
			string originalFilename = stream.Parent.FilePath;
			if (stream.Parent.IsSubclip ()) {
				originalFilename = ((Subclip)stream.Parent).ParentMedia.FilePath;
			}
			// For a subclip the parent media's file gives the id, matching ExportFile.
			eltFile.SetAttribute ("id", Path.GetFileNameWithoutExtension (originalFilename));
			
			// A fade-out transition is written for a fade-out with no crossfade, or for every
			// audio channel after the first when a crossfade follows.
			if ((fadeOutAfterEvent && !crossfadeAfterEvent) || 
				(trackEvent.IsAudio() && crossfadeAfterEvent && chanInTrackIdx > 0)) {
				// The length comes from this event's fade-out, or in the crossfade case from the
				// next event's fade-in. Example: end 500 with a 25-frame fade-out gives 475–500.
				string startFadeOut = (trackEvent.End.FrameCount 
					- (fadeOutAfterEvent ? trackEvent.FadeOut.Length.FrameCount 
						: trackEvents[trackEventIndex + 1].FadeIn.Length.FrameCount)).ToString ();
				string endFadeOut = (trackEvent.End.FrameCount).ToString ();
				string alignment = (stream.MediaType == MediaType.Video) 
					? "end-black" : "center";
				XmlElement eltTransItem = ExportTransitionItem (eltParent, eltRefElem, frameRate, startFadeOut, 
					endFadeOut, alignment);
				if (stream.MediaType == MediaType.Video) {
					ExportVideoTransitionEffect (eltTransItem, false, null, trackEvent);
				} else {
					ExportEffect (eltTransItem, "Cross Fade ( 0dB)", "KGAudioTransCrossFade0dB", null, "transition", stream.MediaType.ToString ().ToLower ());
				}
			}
			
			return eltClipItem;
		}
		
		/// <summary>
		/// Builds a master clip's media node: one video track for the first video stream and one
		/// audio track per channel of the first audio stream. Each track holds a clipitem whose id
		/// increases from 1, followed by enabled TRUE and locked FALSE.
		/// </summary>
		private void ExportMediaTrack (XmlElement eltClip, Media media)
		{
			VideoStream vidStream = null;
			AudioStream audioStream = null;
			if (media.HasVideo ()) {
				vidStream = media.GetVideoStreamByIndex (0);
			}
			if (media.HasAudio ()) {
				audioStream = media.GetAudioStreamByIndex (0);
			}

			XmlElement eltMedia = XmlHelper.AddChild (eltClip, "media");
			XmlElement eltMediaVideo = XmlHelper.AddChild (eltMedia, "video");
			XmlElement eltMediaAudio = XmlHelper.AddChild (eltMedia, "audio");
			
			// The ids continue across video and audio. Video plus stereo audio gives 1 for video
			// and 2 and 3 for the channels.
			int clipId = 1;
			
			if (vidStream != null) {
				XmlElement eltMediaVidTrack = XmlHelper.AddChild (eltMediaVideo, "track");
				ExportMediaClipItem (eltMediaVidTrack, vidStream, clipId++);
				XmlHelper.ChildString (eltMediaVidTrack, "enabled", "TRUE");
				XmlHelper.ChildString (eltMediaVidTrack, "locked", "FALSE");
			}
			// Offline audio gets no tracks. A stereo stream gives two tracks that each refer to
			// the same stream.
			if (audioStream != null && !audioStream.IsOffline) {
				for (int i = 0; i < audioStream.Channels; i++) {
					XmlElement eltMediaAudioTrack = XmlHelper.AddChild (eltMediaAudio, "track");
					ExportMediaClipItem (eltMediaAudioTrack, audioStream, clipId++);
					XmlHelper.ChildString (eltMediaAudioTrack, "enabled", "TRUE");
				XmlHelper.ChildString (eltMediaAudioTrack, "locked", "FALSE");
				}
			}
		}
		
		/// <summary>
		/// Links are placed before fielddominance when it exists (video clipitems), and appended at
		/// the end otherwise.
		/// </summary>
		private void ExportLinkInternal (XmlElement eltClipItem, string linkClipRef)
		{
			XmlElement eltLink = AddChildBefore (eltClipItem, "link", "fielddominance");
			XmlHelper.ChildString (eltLink, "linkclipref", linkClipRef);
		}

		/// <summary>
		/// Adds the link to an event's first clipitem and, for audio, one link per extra channel
		/// with the channel number appended, matching the ids given in AddSequenceItem.
		/// </summary>
		private void ExportLink (XmlElement eltClipItem, TrackEvent trackEvent)
		{
			string linkClipRefAudio = Path.GetFileName (trackEvent.ActiveTake.Media.FilePath) + trackEvent.GetHashCode ().ToString ();
			ExportLinkInternal (eltClipItem, linkClipRefAudio);

			if (trackEvent.IsAudio ()) {
				int chanCount = VegasCommon.GetAudioEventChannelCount ((AudioEvent)trackEvent);
				for (int i = 1; i < chanCount; i++) {
					// Example: base "a.wav987" with three channels gives links "a.wav987",
					// "a.wav9871" and "a.wav9872".
					string linkClipRefCh = linkClipRefAudio + i.ToString ();
					ExportLinkInternal (eltClipItem, linkClipRefCh);
				}
			}
		}

		/// <summary>
		/// A grouped event links to every member of its group, itself included. An ungrouped audio
		/// event links only to its own channel clipitems, and an ungrouped video event gets no
		/// links.
		/// </summary>
		private void ExportLinks (XmlElement eltClipItem, TrackEvent trackEvent)
		{
			TrackEventGroup group = trackEvent.Group;
			if (null != group) {
				foreach (TrackEvent eventInGroup in group) {
					ExportLink (eltClipItem, eventInGroup);
				}
			}
			else if(trackEvent.IsAudio()){
				ExportLink(eltClipItem, trackEvent);
			}
		}
		
		/// <summary>
		/// Appends an effect with name, effectid, an optional effectcategory (left out when null),
		/// effecttype and mediatype, in that order.
		/// </summary>
		private XmlElement ExportEffect (XmlElement eltParent, string name, string id, string effectCategory,
				string effectType, string mediaType)
		{
			XmlElement eltEffect = XmlHelper.AddChild (eltParent, "effect");
			XmlHelper.ChildString (eltEffect, "name", name);
			XmlHelper.ChildString (eltEffect, "effectid", id);
			if (effectCategory != null) {
				XmlHelper.ChildString (eltEffect, "effectcategory", effectCategory);
			}
			XmlHelper.ChildString (eltEffect, "effecttype", effectType);
			XmlHelper.ChildString (eltEffect, "mediatype", mediaType);
			return eltEffect;
		}
		
		/// <summary>
		/// Builds a parameter with its default value. Keyframes are inserted before the value
		/// element one by one, so they keep list order and come before it. The parameter is
		/// appended to the effect and returned so callers can add more keyframes.
		/// </summary>
		private XmlElement ExportEffectParam (XmlElement eltEffect, string strName, string strId, string strValueMin,
			string strValueMax, List<XmlElement> eltKeyFrames, string strValue)
		{
			XmlElement eltValue = doc.CreateElement ("value");
			eltValue.InnerText = strValue;
			XmlElement eltParam = ExportParameter (strId, strName, eltValue, strValueMin, strValueMax);
			
			if (eltKeyFrames != null) {
				foreach (XmlElement elt in eltKeyFrames) {
					// Each insert goes directly before value, so the list [k1, k2] ends up as k1,
					// k2, value.
					eltParam.InsertBefore (elt, eltValue);
				}
			}
			
			eltEffect.AppendChild (eltParam);
			return eltParam;
		}
		
		/// <summary>
		/// Turns the event's normalize gain into a Gain filter in decibels with a range of −96 to
		/// 96.
		/// </summary>
		private void ExportEventNormalize (XmlElement eltClipItem, AudioEvent trackEvent)
		{
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltGainEffect = ExportEffect (eltFilter, "Gain", "{61756678, 4761696e, 4b657947}", null, "filter", "audio");
			// dB = 20·log10(gain). Example: a linear gain of 2.0 gives about 6.02 dB; 1.0 gives 0.
			ExportEffectParam (eltGainEffect, "Gain(dB)", "Gain(dB)", "-96", "96", null,
					(20.0f * Math.Log10 (trackEvent.NormalizeGain)).ToString (CultureInfo.InvariantCulture));
		}
		
		/// <summary>
		/// Writes a Time Remap filter for any playback rate other than 1 or for a reversed subclip.
		/// It holds speed and reverse parameters and a graphdict with two keyframes that map the
		/// clip's source range to its remapped frames.
		/// </summary>
		private void ExportEventSpeed (XmlElement eltClipItem, TrackEvent trackEvent)
		{
			bool reversedPlayback = trackEvent.ActiveTake.Media.IsSubclip() && ((Subclip) trackEvent.ActiveTake.Media).IsReversed;
			// Exactly 1.0 with normal direction means no filter is written.
			if (trackEvent.PlaybackRate == 1.0 && !reversedPlayback)
				return;
				
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltTimeRemapEffect = ExportEffect (eltFilter, "Time Remap", "timeremap", 
					"motion", "motion",
					trackEvent.IsAudio () ? "audio" : "video");
			// Speed is a percentage: a rate of 0.5 is written as 50.
			ExportEffectParam (eltTimeRemapEffect, "speed", "speed", "-10000", "10000", null,
				(trackEvent.PlaybackRate * 100.0).ToString (CultureInfo.InvariantCulture));
			ExportEffectParam (eltTimeRemapEffect, "reverse", "reverse", null, null, null,
				reversedPlayback ? "TRUE" : "FALSE");
				
			MediaStream videoStream = trackEvent.ActiveTake.MediaStream;
			List<XmlElement> keyFrames = new List<XmlElement> ();
			
			// The graph values are the source frames scaled by the rate. Example: offset 10,
			// length 100, rate 2 gives 20 and 220; after flooring, in = 20 and out = 221.
			double graphIn = trackEvent.ActiveTake.Offset.FrameCount * trackEvent.PlaybackRate;
			double graphOut = (trackEvent.ActiveTake.Offset + trackEvent.Length).FrameCount * trackEvent.PlaybackRate;
			
			// Reversal mirrors both ends against the stream length. With 1000 frames, 20 and 220
			// become 980 and 780, which floor to 980 and 781.
			if (reversedPlayback) {
				graphIn = videoStream.Length.FrameCount - graphIn;
				graphOut = videoStream.Length.FrameCount - graphOut;
			}
			
			graphIn = Math.Floor (graphIn);
			graphOut = Math.Floor (graphOut + 1.0);

			// Keyframe times are the unscaled source frames: offset, and offset plus length.
			XmlElement keyFrameIn = ExportKeyFrame (trackEvent.ActiveTake.Offset.FrameCount.ToString (),
				graphIn.ToString ());
			XmlElement eltSpeedKfIn = doc.CreateElement ("speedkfin");
			eltSpeedKfIn.InnerText = "TRUE";
			keyFrameIn.AppendChild (eltSpeedKfIn);
			keyFrames.Add (keyFrameIn);
			
			XmlElement keyFrameOut = ExportKeyFrame ((trackEvent.ActiveTake.Offset.FrameCount + trackEvent.Length.FrameCount).ToString (), graphOut.ToString ());
			XmlElement eltSpeedKfOut = doc.CreateElement ("speedkfout");
			eltSpeedKfOut.InnerText = "TRUE";
			keyFrameOut.AppendChild (eltSpeedKfOut);
			XmlElement eltSpeedVirtualKf = doc.CreateElement ("speedvirtualkf");
			eltSpeedVirtualKf.InnerText = "TRUE";
			keyFrameOut.AppendChild (eltSpeedVirtualKf);
			keyFrames.Add (keyFrameOut);

			// valuemax is the larger of the two graph ends. The default value is 0, or the last
			// stream frame when reversed; the curve interpolation is added after the value.
			XmlElement graphDictParam = ExportEffectParam (eltTimeRemapEffect, "graphdict", "graphdict", "0", Math.Max (graphIn, graphOut).ToString (), keyFrames,
				reversedPlayback ? (videoStream.Length.FrameCount - 1L).ToString () : "0");
			XmlElement eltGraphDictInterpol = doc.CreateElement ("interpolation");
			XmlElement eltGraphDictInterpolName = doc.CreateElement ("name");
			eltGraphDictInterpolName.InnerText = "FCPCurve";
			eltGraphDictInterpol.AppendChild (eltGraphDictInterpolName);
			graphDictParam.AppendChild (eltGraphDictInterpol);
		}

		/// <summary>
		/// Converts remapped keyframes to XML, writing the time with the default ToString and the
		/// value with invariant culture so that decimals use '.'.
		/// </summary>
		List<XmlElement> keyframesToXML(List<Keyframe> keyframes)
		{
			List<XmlElement> result = new List<XmlElement>();
			foreach (Keyframe kf in keyframes)
			{
				result.Add(ExportKeyFrame(kf.when.ToString(), kf.value.ToString(CultureInfo.InvariantCulture)));
			}
			return result;
		}
		
		/// <summary>
		/// Writes an Audio Levels filter. Its default level is the track volume times the fade-in
		/// gain, and its keyframes come from the track's volume envelope, converted to clip time
		/// and remapped to the output scale.
		/// </summary>
		private void ExportAudioLevels (XmlElement eltClipItem, AudioEvent trackEvent)
		{
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			string effectId = "audiolevels";
			XmlElement eltAudioLevelsEffect = ExportEffect (eltFilter, "Audio Levels", effectId, effectId, effectId, "audio");
			
			// Example: track volume 0.5 with fade-in gain 1.0 gives a default level of 0.5.
			double trackVolume = ((AudioTrack)trackEvent.Track).Volume*trackEvent.FadeIn.Gain;
			var keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Volume);
			keyframes = EnvelopeRemap.Remap(trackEvent, keyframes, EnvelopeRemap.VegasToFCPVolumePointRemap);
			List<XmlElement> keyFrames = keyframesToXML(keyframes);

			ExportEffectParam (eltAudioLevelsEffect, "Level", "level", "0", EnvelopeRemap.FCPAudioLevelMaxValue.ToString(CultureInfo.InvariantCulture), keyFrames,
				trackVolume.ToString (CultureInfo.InvariantCulture));
		}

		private XmlElement ExportKeyFrame(string when, string value)
		{
			XmlElement eltKeyFrame = doc.CreateElement("keyframe");
			XmlHelper.ChildString(eltKeyFrame, "when", when);
			XmlHelper.ChildString(eltKeyFrame, "value", value);
			return eltKeyFrame;
		}
		
		/// <summary>
		/// Writes an Audio Pan filter for one channel. The track's horizontal pan and its pan
		/// envelope are both converted per channel with the channel index.
		/// </summary>
		private void ExportAudioPan (XmlElement eltClipItem, AudioEvent trackEvent, int trackIdx)
		{
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			string effectId = "audiopan";
			XmlElement eltAudioPanEffect = ExportEffect (eltFilter, "Audio Pan", effectId, effectId, effectId, "audio");			
			float trackPan = ((AudioTrack)trackEvent.Track).PanX;

			// The channel index is cast to uint for the remap helpers. Callers pass a channel
			// index that is not negative.
			var correctedTrackPan = EnvelopeRemap.VegasToFCPAudioPan(trackEvent, (uint)trackIdx, trackPan);
			var keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Pan);
			keyframes = EnvelopeRemap.PanRemap(trackEvent, (uint)trackIdx, keyframes);
			List<XmlElement> keyFrames = keyframesToXML(keyframes);
			
			ExportEffectParam (eltAudioPanEffect, "Pan", "pan", "-1", "1", keyFrames,
				correctedTrackPan.ToString (CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Filters are inserted before sourcetrack in call order, so they appear as normalize,
		/// speed, levels and pan.
		/// </summary>
		private void ExportAudioFilters (XmlElement eltClipItem, AudioEvent trackEvent, int trackIdx)
		{
			if (trackEvent.Normalize) {
				ExportEventNormalize (eltClipItem, trackEvent);
			}
			ExportEventSpeed (eltClipItem, trackEvent);
			ExportAudioLevels (eltClipItem, trackEvent);
			ExportAudioPan (eltClipItem, trackEvent, trackIdx);
		}

		/// <summary>
		/// Turns a fade envelope point into an opacity percentage: composite level × point value ×
		/// fade-in gain × 100. Example: 0.8 × 0.5 × 1.0 × 100 = 40.
		/// </summary>
		Keyframe OpacityEnvelopeRemap(TrackEvent trackEvent, Keyframe old)
		{
				var opacity = (((VideoTrack)trackEvent.Track).CompositeLevel*old.value*trackEvent.FadeIn.Gain)*100.0;
				return new Keyframe(old.when, opacity);
		}
		
		/// <summary>
		/// Writes an Opacity filter. Its default comes from the track composite level and fade-in
		/// gain, and its keyframes from the event's fade envelope through OpacityEnvelopeRemap.
		/// </summary>
		private void ExportEventOpacityAndCompositeLevel (XmlElement eltClipItem, VideoEvent trackEvent)
		{
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltOpacityEffect = ExportEffect (eltFilter, "Opacity", "opacity", "motion", "motion", "video");
			double trackOpacity = (((VideoTrack)trackEvent.Track).CompositeLevel*trackEvent.FadeIn.Gain)*100.0f;

			var keyframes = EnvelopeExporter.TrackToClipBasedExport(trackEvent, EnvelopeType.Fade);
			keyframes = EnvelopeRemap.Remap(trackEvent, keyframes, OpacityEnvelopeRemap);
			List<XmlElement> keyFrames = keyframesToXML(keyframes);

			ExportEffectParam (eltOpacityEffect, "opacity", "opacity", "0", "100", keyFrames,
				trackOpacity.ToString (CultureInfo.InvariantCulture));
		}
		
		/// <summary>
		/// Builds a point parameter whose value has horiz and vert children and no min or max, and
		/// appends it to the effect.
		/// </summary>
		private XmlElement ExportPanCropCoordinateParam (XmlElement eltEffect, string coordinateName, 
				string coordinateId, string horiz, string vert)
		{
			XmlElement eltValue = doc.CreateElement ("value");
			XmlHelper.ChildString (eltValue, "horiz", horiz);
			XmlHelper.ChildString (eltValue, "vert", vert);
			
			XmlElement eltParam = ExportParameter (coordinateId, coordinateName, eltValue, null, null);
			
			eltEffect.AppendChild (eltParam);
			return eltParam;
		}
		
		/// <summary>
		/// Turns pan/crop keyframes into a Basic Motion filter with center and scale and a separate
		/// Distort filter with aspect. Each parameter is created from the first keyframe and then
		/// gets one keyframe per pan/crop keyframe.
		/// </summary>
		private void ExportPanCropScale (XmlElement eltClipItem, VideoEvent trackEvent)
		{
			float origMedWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
			float origMedHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
			
			float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
			float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;
						
			XmlElement eltScale = null;
			XmlElement eltCenter = null;
			XmlElement eltDistort = null;
			
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltBasicMotionEffect = ExportEffect (eltFilter, "Basic Motion", "basic", 
				"motion", "motion", "video");

			// A keyframe that also crops or rotates is logged, since only scale and position are
			// written here.
			foreach (VideoMotionKeyframe vidKf in trackEvent.VideoMotion.Keyframes) {
				if (VegasCommon.IsPanCropCrop (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventCropAfterScale,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}
				if (VegasCommon.IsPanCropRotate (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventRotateAfterScale,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}

				// Width is the length of the bottom edge and height the length of the left edge,
				// so a rotated rectangle is still measured along its sides.
				float width = VegasCommon.GetLineLength (vidKf.BottomRight, vidKf.BottomLeft);
				float height = VegasCommon.GetLineLength (vidKf.BottomLeft, vidKf.TopLeft);

				VideoMotionVertex vidVertCenter = new VideoMotionVertex (
						(vidKf.TopLeft.X + vidKf.BottomRight.X) / 2, (vidKf.TopLeft.Y + vidKf.BottomRight.Y) / 2);
			
				
				// The offset is normalized by the rectangle size. Example: media center (960,540)
				// and a 960-wide rectangle centered at (1060,540) give cX = −100/960 ≈ −0.104 and
				// cY = 0.
				float cX = (centerX - vidVertCenter.X) / width;
				float cY = (centerY - vidVertCenter.Y) / height;

				// The first keyframe's values also become the parameter's default value.
				if (eltCenter == null) {
					eltCenter = ExportPanCropCoordinateParam (eltBasicMotionEffect, "Center", "center", cX.ToString (CultureInfo.InvariantCulture), cY.ToString (CultureInfo.InvariantCulture));
				}

				// Keyframes go before the value element, in keyframe order.
				XmlElement eltCenterKf = AddChildBefore (eltCenter, "keyframe", "value");
				XmlHelper.ChildString(eltCenterKf, "when", vidKf.Position.FrameCount.ToString());
				XmlElement centerValue = XmlHelper.AddChild(eltCenterKf, "value");
				XmlHelper.ChildString(centerValue, "horiz", cX.ToString(CultureInfo.InvariantCulture));
				XmlHelper.ChildString(centerValue, "vert", cY.ToString(CultureInfo.InvariantCulture));

				// Comparing the rectangle's aspect with the source's decides the aspect value and
				// which dimension drives scale.
				float srcAspectRatio = origMedWidth / origMedHeight;
				float maxAspectRatio = width / height;

				float hFlipPixels = origMedWidth;
				float hFlipMaxPixels = width;
				float scaleValue = 0f;
				
				// Example: 1920×1080 media (≈1.778) and a 1920×960 rectangle (2.0) give aspect
				// (2.0/1.778 − 1)·100 = 12.5, with scale taken from heights: 1080/960·100 = 112.5.
				if (maxAspectRatio > srcAspectRatio) {
					scaleValue = ((maxAspectRatio / srcAspectRatio) - 1f) * 100f;
					hFlipPixels = origMedHeight;
					hFlipMaxPixels = height;
				} else if (maxAspectRatio < srcAspectRatio) {
					scaleValue = -((srcAspectRatio / maxAspectRatio) - 1f) * 100f;
					hFlipPixels = origMedWidth;
					hFlipMaxPixels = width;
				}
				
				// The Distort filter is created once, as a second filter before sourcetrack, so it
				// follows Basic Motion.
				if (eltDistort == null) {
					XmlElement eltPanCropComplement = AddChildBefore (eltClipItem, "filter", "sourcetrack");
					XmlElement eltDeformationEffect = ExportEffect (eltPanCropComplement, "Distort", "deformation", 
						"motion", "motion", "video");
					eltDistort = ExportEffectParam (eltDeformationEffect, "Aspect", "aspect", "-10000", "10000", null,
						scaleValue.ToString (CultureInfo.InvariantCulture));
				}

				XmlElement eltDistortKf = AddChildBefore (eltDistort, "keyframe", "value");
				XmlHelper.ChildString(eltDistortKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltDistortKf, "value", scaleValue.ToString(CultureInfo.InvariantCulture));

				// A negative width or height is logged and stops the export for the remaining
				// keyframes. This keyframe's center and aspect keyframes have already been
				// written, but no scale keyframe is.
				if (width < 0 || height < 0) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventNegativeScale,
					                    trackEvent.Start, trackEvent.Track.DisplayIndex));
					
					return;
				}

				// When the aspects match, the width ratio is used: a rectangle the size of the
				// media gives 100.
				float vidScale = (hFlipPixels / hFlipMaxPixels) * 100f;
				if (eltScale == null) {
					eltScale = ExportEffectParam (eltBasicMotionEffect, "Scale", "scale",
							"0", "1000", null, vidScale.ToString (CultureInfo.InvariantCulture));
				}
				XmlElement eltScaleKf = AddChildBefore (eltScale, "keyframe", "value");
				XmlHelper.ChildString(eltScaleKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltScaleKf, "value", vidScale.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		/// <summary>
		/// Turns pan/crop keyframes into a Crop filter with left, right, top and bottom
		/// percentages, each clamped to 0–100 and keyframed per pan/crop keyframe.
		/// </summary>
		private void ExportPanCropCrop (XmlElement eltClipItem, VideoEvent trackEvent)
		{
			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltCropEffect = ExportEffect (eltFilter, "Crop", "crop", 
				"motion", "motion", "video");
			
			float origMedWidth = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
			float origMedHeight = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
			
			float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
			float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

			XmlElement eltLeft = null;
			XmlElement eltRight = null;
			XmlElement eltTop = null;
			XmlElement eltBottom = null;

			foreach (VideoMotionKeyframe vidKf in trackEvent.VideoMotion.Keyframes) {
				if (VegasCommon.IsPanCropScale (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventScaleAfterCrop,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}
				if (VegasCommon.IsPanCropRotate (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventRotateAfterCrop,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}

				float width = VegasCommon.GetLineLength (vidKf.BottomRight, vidKf.BottomLeft);
				float height = VegasCommon.GetLineLength (vidKf.BottomLeft, vidKf.TopLeft);

				VideoMotionVertex vidVertCenter = new VideoMotionVertex (
						(vidKf.TopLeft.X + vidKf.BottomRight.X) / 2, (vidKf.TopLeft.Y + vidKf.BottomRight.Y) / 2);
				
				float cropRight = 0;
				float cropLeft = 0;
				float cropBottom = 0;
				float cropTop = 0;
				
				// Moving the rectangle's center adds to one side and takes from the opposite side.
				// Example: 1920-wide media with the center at 1200 gives 240/1920·100 = 12.5.
				float widthCrop = (vidVertCenter.X - centerX) / origMedWidth * 100;
				cropRight += widthCrop;
				cropLeft -= widthCrop;
				
				float heightCrop = (vidVertCenter.Y - centerY) / origMedHeight * 100;
				cropBottom += heightCrop;
				cropTop -= heightCrop;

				// The size reduction is split evenly between the two sides. A 960-wide rectangle
				// on 1920 media adds 25 to left and right, so with the 12.5 shift above, right =
				// 37.5 and left = 12.5.
				float widthPercent = (origMedWidth - width) / origMedWidth * 100f;
				float heightPercent = (origMedHeight - height) / origMedHeight * 100f;
							
				cropLeft += widthPercent / 2;
				// Values below 0 become 0 and values above 100 become 100.
				cropLeft = cropLeft < 0 || cropLeft > 100 ? (cropLeft < 0 ? 0 : 100) : cropLeft;
				
				cropRight += widthPercent / 2;
				cropRight = cropRight < 0 || cropRight > 100 ? (cropRight < 0 ? 0 : 100) : cropRight;
				
				cropBottom += heightPercent / 2;
				cropBottom = cropBottom < 0 || cropBottom > 100 ? (cropBottom < 0 ? 0 : 100) : cropBottom;
				
				cropTop += heightPercent / 2;
				cropTop = cropTop < 0 || cropTop > 100 ? (cropTop < 0 ? 0 : 100) : cropTop;
				
				// Each side's parameter is created from the first keyframe's value and then
				// receives one keyframe per pan/crop keyframe.
				if (eltLeft == null) {
					eltLeft = ExportEffectParam (eltCropEffect, "left", "left", "0", "100", null,
									cropLeft.ToString(CultureInfo.InvariantCulture));
				}

				
				XmlElement eltLeftKf = AddChildBefore(eltLeft, "keyframe", "value");
				XmlHelper.ChildString(eltLeftKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltLeftKf, "value", cropLeft.ToString(CultureInfo.InvariantCulture));
				
				if (eltRight == null) {
					eltRight = ExportEffectParam (eltCropEffect, "right", "right", "0", "100", null,
							cropRight.ToString(CultureInfo.InvariantCulture));
				}
				XmlElement eltRightKf = AddChildBefore(eltRight, "keyframe", "value");
				XmlHelper.ChildString(eltRightKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltRightKf, "value", cropRight.ToString(CultureInfo.InvariantCulture));
				
				if (eltTop == null) {
					eltTop = ExportEffectParam (eltCropEffect, "top", "top", "0", "100", null,
							cropTop.ToString(CultureInfo.InvariantCulture));
				}
				XmlElement eltTopKf = AddChildBefore(eltTop, "keyframe", "value");
				XmlHelper.ChildString(eltTopKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltTopKf, "value", cropTop.ToString(CultureInfo.InvariantCulture));
				
				if (eltBottom == null) {
					eltBottom = ExportEffectParam (eltCropEffect, "bottom", "bottom", "0", "100", null,
							cropBottom.ToString(CultureInfo.InvariantCulture));
				}
				XmlElement eltBottomKf = AddChildBefore(eltBottom, "keyframe", "value");
				XmlHelper.ChildString(eltBottomKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltBottomKf, "value", cropBottom.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		/// <summary>
		/// Turns pan/crop keyframes into a Basic Motion filter with an anchor point and rotation,
		/// keyframed per pan/crop keyframe. Scale and crop on the same keyframes are logged.
		/// </summary>
		private void ExportPanCropRotate (XmlElement eltClipItem, VideoEvent trackEvent)
		{
			float centerX = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
			float centerY = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;
			
			XmlElement eltRotation = null;
			XmlElement eltAnchorPoint = null;

			XmlElement eltFilter = AddChildBefore (eltClipItem, "filter", "sourcetrack");
			XmlElement eltBasicMotionEffect = ExportEffect (eltFilter, "Basic Motion", "basic", 
				"motion", "motion", "video");
			
			foreach (VideoMotionKeyframe vidKf in trackEvent.VideoMotion.Keyframes) {
				if (VegasCommon.IsPanCropScale (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventScaleAfterRotate,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}
				if (VegasCommon.IsPanCropCrop (trackEvent, vidKf)) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventCropAfterRotate,
					                    (trackEvent.Start + vidKf.Position), trackEvent.Track.DisplayIndex));
				}

				float width = VegasCommon.GetLineLength (vidKf.BottomRight, vidKf.BottomLeft);
				float height = VegasCommon.GetLineLength (vidKf.BottomLeft, vidKf.TopLeft);

				// The rotation center offset from the media center, normalized by rectangle size
				// as in the scale export.
				float cX = (vidKf.Center.X - centerX) / width;
				float cY = (vidKf.Center.Y - centerY) / height;
				
				string cXStr = cX.ToString (CultureInfo.InvariantCulture);
				string cYStr = cY.ToString (CultureInfo.InvariantCulture);
				
				if (eltAnchorPoint == null) {
					eltAnchorPoint = ExportPanCropCoordinateParam (eltBasicMotionEffect, "Anchor Point", 
						"centerOffset", cXStr, cYStr);
				}
				
				XmlElement eltCenterKf = AddChildBefore(eltAnchorPoint, "keyframe", "value");
				XmlHelper.ChildString(eltCenterKf, "when", vidKf.Position.FrameCount.ToString());
				XmlElement centerValue = XmlHelper.AddChild(eltCenterKf, "value");
				XmlHelper.ChildString(centerValue, "horiz", cXStr);
				XmlHelper.ChildString(centerValue, "vert", cYStr);

				// Converts radians to degrees with the sign flipped. Example: a rotation of π/2
				// gives −90.
				double vidAngle = - vidKf.Rotation / (2 * Math.PI * 100) * (360 * 100);
				if (eltRotation == null) {
					eltRotation = ExportEffectParam (eltBasicMotionEffect, "Rotation", "rotation", 
						"-8640", "8640", null, vidAngle.ToString (CultureInfo.InvariantCulture));
				}
				
				XmlElement eltRotationKf = AddChildBefore(eltRotation, "keyframe", "value");
				XmlHelper.ChildString(eltRotationKf, "when", vidKf.Position.FrameCount.ToString());
				XmlHelper.ChildString(eltRotationKf, "value", vidAngle.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// The final cut pro doesn't support pan/crop as vegas, instead you have to use
		/// 3 filters to get the desired result
		/// </summary>
		delegate void PanCropExportDelegate (XmlElement eltClipItem, VideoEvent trackEvent);

		/// <summary>
		/// Picks one pan/crop exporter from the type VegasCommon reports. Mixed keyframes are
		/// logged and skipped; any other type writes nothing, not even a filter.
		/// </summary>
		private void ExportPanCrop (XmlElement eltClipItem, VideoEvent trackEvent)
		{
			PanCropExport panCropType = VegasCommon.GetPanCropExportType (trackEvent);
			PanCropExportDelegate exporter = null;
			switch (panCropType) {
			case PanCropExport.Scale:
				exporter = new PanCropExportDelegate (ExportPanCropScale);
				break;
			case PanCropExport.Crop:
				exporter = new PanCropExportDelegate (ExportPanCropCrop);
				break;
			case PanCropExport.Rotate:
				exporter = new PanCropExportDelegate (ExportPanCropRotate);
				break;
			case PanCropExport.Mixed:
				log (string.Format (Fcp7ExportRes.IgnoreLogEventPanCropMixed,
				                    trackEvent.Start, trackEvent.Track.DisplayIndex));
				return;
			// Types without a case here produce no pan/crop filter.
			default:
				return;
			}
			exporter (eltClipItem, trackEvent);
		}

		/// <summary>
		/// Video filters are inserted in the order speed, opacity, pan/crop, all before
		/// sourcetrack.
		/// </summary>
		private void ExportVideoFilters (XmlElement eltClipItem, VideoEvent trackEvent, int trackIdx)
		{
			ExportEventSpeed (eltClipItem, trackEvent);
			ExportEventOpacityAndCompositeLevel (eltClipItem, trackEvent);
			ExportPanCrop (eltClipItem, trackEvent);
		}
		
		/// <summary>
		/// Returns the first event with an active take whose media is not generated, scanning video
		/// tracks in project order, or null when there is none.
		/// </summary>
		private VideoEvent GetFirstVideoEvent (Project project)
		{
			foreach (Track track in project.Tracks) {
				if (track.MediaType == MediaType.Video) {
					foreach (TrackEvent ev in track.Events) {
						if (ev.ActiveTake != null && !VegasCommon.IsMediaGenerated(ev.ActiveTake.Media)) {
							return (VideoEvent)ev;
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Signature for per-parameter handlers: each fills the param table (name, id, range, value
		/// element) and may change the effect table, for example its reverse flag or extra params.
		/// </summary>
		public delegate void ParamDelegate (OFXParameter effectParam,
			Hashtable param,
			Hashtable effect,
			TrackEvent trackEvent
		);
		
		/// <summary>
		/// Writes the sequence format: size, pixel aspect, field order and rate from the project.
		/// Color depth and codec are added only when a non-generated video event supplies a stream
		/// to inspect.
		/// </summary>
		private void ExportProjectVideoFormat (XmlElement parent, Project project)
		{
			XmlElement eltFormat = XmlHelper.AddChild (parent, "format");
			XmlElement eltSampleChar = XmlHelper.AddChild (eltFormat, "samplecharacteristics");
			XmlHelper.ChildInt32 (eltSampleChar, "width", project.Video.Width);
			XmlHelper.ChildInt32 (eltSampleChar, "height", project.Video.Height);
			ExportPAR (eltSampleChar, project.Video.PixelAspectRatio);
			ExportFieldOrder (eltSampleChar, project.Video.FieldOrder);
			ExportFrameRate (eltSampleChar, project.Video.FrameRate, frameRatePropertyOrder.Normal);
			VideoEvent firstVideoEvent = GetFirstVideoEvent (project);
			// The codec is taken from the first real video event's stream, so it describes that
			// one clip.
			if (firstVideoEvent != null) {
				VideoStream ms = (VideoStream)firstVideoEvent.ActiveTake.MediaStream;
				XmlHelper.ChildString (eltSampleChar, "colordepth", "24");
				ExportCodec (eltSampleChar, ms);
			}
		}
		
		/// <summary>
		/// Maps the stream's format name, and for some formats its size, frame rate and
		/// interlacing, to a four-character codec code. It writes an app-specific codec block, or
		/// logs a warning and writes nothing when no code applies.
		/// </summary>
		private void ExportCodec (XmlElement parent, VideoStream stream)
		{
			string codecCode = null;
			// Rounding through a two-decimal string makes rates like 29.97002997 compare equal to
			// 29.97f. Formatting and parsing both use the current culture.
			float frameRate = float.Parse (stream.FrameRate.ToString ("0.00"));
			// Only upper or lower field first counts as interlaced; any other field order is
			// treated as progressive.
			bool isInterlaced = stream.FieldOrder == VideoFieldOrder.LowerFieldFirst || stream.FieldOrder == VideoFieldOrder.UpperFieldFirst;
			switch (stream.Format) {
			case "Apple ProRes 422":
				codecCode = "apcn";
				break;
			case "Apple ProRes 422 (HQ)":
				codecCode = "apch";
				break;
			case "Apple ProRes 422 (LT)":
				codecCode = "apcs";
				break;
			case "Apple ProRes 422 (Proxy)":
				codecCode = "apco";
				break;
			case "Apple ProRes 4444":
				codecCode = "ap4h";
				break;
			case "DV - PAL":
				codecCode = "dvcp";
				break;
			case "DVCPRO - PAL":
				codecCode = "dvpp";
				break;
			// Plain DV picks its code from the frame rate by jumping to the PAL or NTSC case.
			case "DV":
				if (!VegasCommon.IsNTSC (frameRate)) {
					goto case "DV - PAL";
				}
				goto case "DV/DVCPRO - NTSC";
			case "DV (removing 2-3-3-2 pulldown)":
			case "DV/DVCPRO - NTSC":
				codecCode = "dvc ";
				break;
			case "H.261":
				codecCode = "h261";
				break;
			case "H.263":
				codecCode = "h263";
				break;
			case "AVC":
				codecCode = "avc1";
				break;
			case "MPEG-4 Video":
				codecCode = "mp4v";
				break;
			case "Sorenson Video 3":
				codecCode = "SVQ3";
				break;
			case "MPEG-2 HD, 25Mbps(CBR) - SP":
			// An MPEG-2 stream that is not 1440×1080 interlaced at 25 or 29.97 falls through to
			// the 35 Mbps table.
			case "MPEG-2":
				if (stream.Width == 1440 && stream.Height == 1080 && frameRate == 25f && isInterlaced) {
					codecCode = "hdv3";
				} else if (stream.Width == 1440 && stream.Height == 1080 && frameRate == 29.97f && isInterlaced) {
					codecCode = "hdv2";
				} else {
					goto case "MPEG-2 HD, 35Mbps(VBR) - HQ";
				}
				break;
			// Size and rate pairs not listed here leave codecCode null, which ends in the warning
			// below.
			case "MPEG-2 HD, 35Mbps(VBR) - HQ":
				if (stream.Width == 1440 && stream.Height == 1080) {
					if (frameRate == 23.98f && !isInterlaced) {
						codecCode = "xdv6";
					} else if (frameRate == 25f && isInterlaced) {
						codecCode = "xdv3";
					} else if (frameRate == 29.97f && isInterlaced) {
						codecCode = "xdv2";
					}
				} else if (stream.Width == 1280 && stream.Height == 720) {
					if (frameRate == 23.98f && !isInterlaced) {
						codecCode = "xdv4";
					} else if (frameRate == 50f && !isInterlaced) {
						codecCode = "xdva";
					} else if (frameRate == 59.94f && !isInterlaced) {
						codecCode = "xdv9";
					}
				} else if (stream.Width == 1920 && stream.Height == 1080) {
					if (frameRate == 23.98f && !isInterlaced) {
						codecCode = "xdvd";
					} else if (frameRate == 25 && isInterlaced) {
						codecCode = "xdvc";
					} else if (frameRate == 29.97f && isInterlaced) {
						codecCode = "xdvb";
					} else if (frameRate == 29.97f && !isInterlaced) {
						codecCode = "xdvf";
					}
				}
				break;
			case "MPEG-2 HD, 50Mbps(CBR)":
				if (stream.Width == 1280 && stream.Height == 720) {
					if (frameRate == 50 && !isInterlaced) {
						codecCode = "xd5a";
					} else if (frameRate == 59.94f && !isInterlaced) {
						codecCode = "xd59";
					}
				} else if (stream.Width == 1920 && stream.Height == 1080) {
					if (frameRate == 23.98f && !isInterlaced) {
						codecCode = "xd5d";
					} else if (frameRate == 25f && isInterlaced) {
						codecCode = "xd5c";
					} else if (frameRate == 29.97f && isInterlaced) {
						codecCode = "xd5b";
					}
				}
				break;
			case "DV, 25Mbps":
				// Unlike the plain DV case, this test uses the unrounded stream rate.
				if (!VegasCommon.IsNTSC (stream.FrameRate)) {
					goto case "DV - PAL";
				}
				goto case "DV/DVCPRO - NTSC";
			case "IMX, 50Mbps":
				if (VegasCommon.IsNTSC (stream.FrameRate)) {
					codecCode = "mx5n";
				} else {
					codecCode = "mx5p";
				}
				break;
			}
			
			// Without a code the format node keeps its other children and gets no codec element.
			if (codecCode == null) {
				log (Fcp7ExportRes.WarningLogNoCodec);
				return;
			}
			
			// Order inside appspecificdata: data holding qtcodec, then appname, appmanufacturer
			// and appversion.
			XmlElement eltCodec = XmlHelper.AddChild (parent, "codec");
			XmlElement eltSpecificData = XmlHelper.AddChild (eltCodec, "appspecificdata");
			XmlElement eltData = XmlHelper.AddChild (eltSpecificData, "data");
			XmlElement eltQtCodec = XmlHelper.AddChild (eltData, "qtcodec");
			XmlHelper.ChildString (eltSpecificData, "appname", "Final Cut Pro");
			XmlHelper.ChildString (eltSpecificData, "appmanufacturer", "Apple Inc.");
			XmlHelper.ChildString (eltSpecificData, "appversion", "7.0");
			XmlHelper.ChildString (eltQtCodec, "codectypecode", codecCode);
		}
		
		/// <summary>
		/// Writes bit depth and sample rate from one audio stream.
		/// </summary>
		private void ExportProjectAudioFormat (XmlElement parent, AudioStream stream)
		{
			XmlElement eltFormat = XmlHelper.AddChild (parent, "format");
			XmlElement eltSampleChar = XmlHelper.AddChild (eltFormat, "samplecharacteristics");
			XmlHelper.ChildUInt32 (eltSampleChar, "depth", stream.BitDepth);
			XmlHelper.ChildUInt32 (eltSampleChar, "samplerate", stream.SampleRate);
		}
		
		/// <summary>
		/// Maps exact pixel aspect values to a named ratio and writes the anamorphic flag from
		/// VegasCommon. Any value that does not equal one of the listed doubles exactly is written
		/// as Square.
		/// </summary>
		private void ExportPAR (XmlElement parent, double par)
		{
			string strPar = "Square";
			bool anamorphic = VegasCommon.IsAnamorphic (par);
			
			// Comparison is exact equality on doubles, so a value off in the last digit does not
			// match.
			if (1.0925925925925926d == par) {
				strPar = "PAL-601";
			} else if (1.4567901234567902d == par) {
				strPar = "PAL-601";
			} else if (0.9090909090909091d == par) {
				strPar = "NTSC-601";
			} else if (1.2121212121212122d == par) {
				strPar = "NTSC-601";
			} else if (1.3333333333333333d == par)
				strPar = "HD-(1440x1080)";

			XmlHelper.ChildString (parent, "pixelaspectratio", strPar);
			XmlHelper.ChildString (parent, "anamorphic", anamorphic.ToString ().ToUpper ());
		}
		
		/// <summary>
		/// Upper and lower field first map to "upper" and "lower"; every other order is written as
		/// "none".
		/// </summary>
		private void ExportFieldOrder (XmlElement parent, VideoFieldOrder order)
		{
			string strField = "none";
			switch (order) {
			case VideoFieldOrder.UpperFieldFirst:
				strField = "upper";
				break;
			case VideoFieldOrder.LowerFieldFirst:
				strField = "lower";
				break;
			}
			XmlHelper.ChildString (parent, "fielddominance", strField);
		}
		
		/// <summary>
		/// The same format block as the stream overload, filled from the project audio settings.
		/// </summary>
		private void ExportProjectAudioFormat (XmlElement parent, ProjectAudioProperties props)
		{
			XmlElement eltFormat = XmlHelper.AddChild (parent, "format");
			XmlElement eltSampleChar = XmlHelper.AddChild (eltFormat, "samplecharacteristics");
			XmlHelper.ChildUInt32 (eltSampleChar, "depth", props.BitDepth);
			XmlHelper.ChildUInt32 (eltSampleChar, "samplerate", props.SampleRate);
		}
		
		/// <summary>
		/// Builds a detached parameter with name, parameterid, optional valuemin and valuemax, and
		/// the given value element last. The caller decides where to attach it.
		/// </summary>
		private XmlElement ExportParameter (string parameterId, string name, XmlElement value, string valueMin, string valueMax)
		{
			XmlElement eltParameter = doc.CreateElement ("parameter");
			XmlHelper.ChildString (eltParameter, "name", name);
			XmlHelper.ChildString (eltParameter, "parameterid", parameterId);
			if (valueMin != null) {
				XmlHelper.ChildString (eltParameter, "valuemin", valueMin);
			}
			if (valueMax != null) {
				XmlHelper.ChildString (eltParameter, "valuemax", valueMax);
			}
			eltParameter.AppendChild (value);
			return eltParameter;
		}
		
		/// <summary>
		/// Converts a 2D center to offsets around zero, flipping the vertical axis. Example: (0.75,
		/// 0.25) gives horiz 0.25 and vert 0.25.
		/// </summary>
		private void ExportCenterParam (OFXDouble2DParameter effectParam, Hashtable param)
		{
			param["name"] = "Center";
			param["id"] = "center";
			
			double horiz = effectParam.Value.X - 0.5;
			double vert = -(effectParam.Value.Y - 0.5);
			
			XmlHelper.ChildString ((XmlElement)param["value"], "horiz", horiz.ToString (CultureInfo.InvariantCulture));
			XmlHelper.ChildString ((XmlElement)param["value"], "vert", vert.ToString (CultureInfo.InvariantCulture));
		}
		
		/// <summary>
		/// Border size as a percentage: 0.05 becomes 5.
		/// </summary>
		private void ExportBorderSizeParam (OFXDoubleParameter effectParam, Hashtable param)
		{
			param["name"] = "Border";
			param["id"] = "borderwidth";
			param["valueMin"] = "0";
			param["valueMax"] = "100";
			((XmlElement)param["value"]).InnerText = (effectParam.Value * 100).ToString (CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Channel values are scaled by 255 without rounding, so 0.5 is written as 127.5.
		/// </summary>
		private void ExportBorderColorParam (OFXRGBParameter effectParam, Hashtable param)
		{
			param["name"] = "Color";
			param["id"] = "bordercolor";	
			XmlHelper.ChildString ((XmlElement)param["value"], "alpha", (effectParam.Value.A * 255).ToString (CultureInfo.InvariantCulture));
			XmlHelper.ChildString ((XmlElement)param["value"], "red", (effectParam.Value.R * 255).ToString (CultureInfo.InvariantCulture));
			XmlHelper.ChildString ((XmlElement)param["value"], "green", (effectParam.Value.G * 255).ToString (CultureInfo.InvariantCulture));
			XmlHelper.ChildString ((XmlElement)param["value"], "blue", (effectParam.Value.B * 255).ToString (CultureInfo.InvariantCulture));
		}
		
		/// <summary>
		/// Fills the effect table for a zoom transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyZoom (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Zoom";
			effect["category"] = "3D Simulation";
			effect["wipecode"] = "22";
			effect["param_delegate"] = new ParamDelegate (ExportSonyZoomParam);
		}
		
		private void ExportSonyZoomParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Center":
				ExportCenterParam ((OFXDouble2DParameter)effectParam, param);
				break;
			case "BorderSize":
				ExportBorderSizeParam ((OFXDoubleParameter)effectParam, param);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			case "Direction":
				// Choosing "Zoom out" sets reverse; other choices keep the default.
				if (((OFXChoiceParameter)effectParam).Value.Name == "Zoom out") {
					effect["reverse"] = "TRUE";
				}
				break;
			}
		}
		
		/// <summary>
		/// Fills the effect table for a cross iris transition and sets its parameter handler.
		/// </summary>
		private void ExportSonySplit (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Cross Iris";
			effect["category"] = "Iris";
			effect["wipecode"] = "12";
			effect["param_delegate"] = new ParamDelegate (ExportSonySplitParam);
		}
		
		private void ExportSonySplitParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Center":
				ExportCenterParam ((OFXDouble2DParameter)effectParam, param);
				break;
			case "BorderSize":
				ExportBorderSizeParam ((OFXDoubleParameter)effectParam, param);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			case "Direction":
				if (((OFXChoiceParameter)effectParam).Value.Name == "In") {
					effect["reverse"] = "TRUE";
				}
				break;
			}
		}
		
		/// <summary>
		/// Fills the effect table for a page peel transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyPagePeel (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Page Peel";
			effect["category"] = "Page Peel";
			effect["wipecode"] = "0";
			effect["param_delegate"] = new ParamDelegate (ExportSonyPagePeelParam);
		}
		
		private void ExportSonyPagePeelParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			// Peel angle is shifted by −90: 90 becomes 0 and 180 becomes 90.
			case "PeelAngle":
				param["name"] = "Direction";
				param["id"] = "direction";
				param["valueMin"] = "-720";
				param["valueMax"] = "720";

				((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value - 90).ToString (CultureInfo.InvariantCulture);
				break;
			case "FoldRadius":
				param["name"] = "Radius";
				param["id"] = "radius";
				param["valueMin"] = "1";
				param["valueMax"] = "160";
				double val = ((OFXDoubleParameter)effectParam).Value;
				// A radius of 0 is written as 0.1; any other value is scaled by 160, so 0.5
				// becomes 80.
				if (val == 0.0) {
					val = 0.1;
				} else {
					val = val * 160;
				}
				((XmlElement)param["value"]).InnerText = val.ToString (CultureInfo.InvariantCulture);
				break;
			}
		}
		
		/// <summary>
		/// Sets category, wipe code and handler but keeps the null name and id defaults.
		/// </summary>
		private void ExportSonyStarWipe (Hashtable effect)
		{
			effect["category"] = "Iris";
			effect["wipecode"] = "18";
			effect["param_delegate"] = new ParamDelegate (ExportSonyStarWipeParam);
		}
	
		/// <summary>
		/// Slide sets name and id and nulls the wipe code and accuracy so they are left out. It
		/// also attaches an app-specific block naming the effect by code instead.
		/// </summary>
		private void ExportSonySlide (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Slide";
			effect["wipecode"] = effect["wipeaccuracy"] = null;
			effect["param_delegate"] = new ParamDelegate (ExportSonySlideParam);
			XmlElement eltSpecificData = doc.CreateElement ("appspecificdata");
			XmlHelper.ChildString (eltSpecificData, "appname", "Final Cut Pro");
			XmlHelper.ChildString (eltSpecificData, "appmanufacturer", "Apple Inc.");
			XmlHelper.ChildString (eltSpecificData, "appversion", "7.0");
			XmlElement eltData = XmlHelper.AddChild (eltSpecificData, "data");
			XmlElement eltQtEffect = XmlHelper.AddChild (eltData, "qteffectid");
			XmlElement eltWhatEffect = XmlHelper.AddChild (eltQtEffect, "whateffect");
			eltWhatEffect.InnerText = "slid";
			effect["appspecificdata"] = eltSpecificData;
		}
		
		/// <summary>
		/// "Out" direction sets reverse; the angle is moved into the range 0–360 after a −90 shift.
		/// </summary>
		private void ExportSonySlideParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				if (((OFXChoiceParameter)effectParam).Value.Name == "Out") {
					effect["reverse"] = "TRUE";
				}
				break;
			case "Angle":
				param["name"] = "Angle";
				param["id"] = "variable-0";
				param["valueMin"] = "0";
				param["valueMax"] = "2880";
				// Example: 45 − 90 = −45, which wraps to 315; 180 gives 90.
				double val = ((OFXDoubleParameter)effectParam).Value - 90;
				if (val < 0) {
					val += 360;
				}
				((XmlElement)param["value"]).InnerText = val.ToString (CultureInfo.InvariantCulture);
				break;
			}
		}

		/// <summary>
		/// Fills the effect table for a cross stretch transition and assigns ExportSonySqueezeParam
		/// as the handler.
		/// </summary>
		private void ExportSonySqueeze (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Cross Stretch";
			effect["category"] = "Stretch";
			effect["wipecode"] = "1";
			effect["param_delegate"] = new ParamDelegate (ExportSonySqueezeParam);
		}
		
		/// <summary>
		/// Fills the effect table for a clock wipe transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyClockWipe (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Clock Wipe";
			effect["category"] = "Wipe";
			effect["wipecode"] = "13";
			effect["param_delegate"] = new ParamDelegate (ExportSonyClockWipeParam);
		}
		
		/// <summary>
		/// Only the direction is written: "Clockwise" gives 1, any other choice gives 2.
		/// </summary>
		private void ExportSonyClockWipeParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				param["name"] = "Wipe Direction";
				param["id"] = "wipedirection";
				param["valueMin"] = "1";
				param["valueMax"] = "2";
				
				((XmlElement)param["value"]).InnerText = (((OFXChoiceParameter)effectParam).Value.Name == "Clockwise") ? "1" : "2";
				break;
			}
		}
		
		/// <summary>
		/// Sets only category, wipe code and handler; the handler later sets the name.
		/// </summary>
		private void ExportSonyDissolve (Hashtable effect)
		{
			effect["category"] = "Dissolve";
			effect["wipecode"] = "0";
			effect["param_delegate"] = new ParamDelegate (ExportSonyDissolveParam);
		}
		
		/// <summary>
		/// Every dissolve type is written as an additive dissolve; types other than additive are
		/// also logged.
		/// </summary>
		private void ExportSonyDissolveParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Type":
				if (((OFXChoiceParameter)effectParam).Value.Name != "Additive dissolve") {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventDissolveType,
					                    trackEvent.Start, trackEvent.Track.DisplayIndex));						
				}
				effect["name"] = effect["id"] = "Additive Dissolve";
				break;
			}
		}
		
		/// <summary>
		/// Fills the effect table for a split slide transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyBarnDoor (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Split Slide";
			effect["category"] = "Slide";
			effect["wipecode"] = "3";
			effect["param_delegate"] = new ParamDelegate (ExportSonyBarnDoorParam);
		}
		
		private void ExportSonyBarnDoorParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Orientation":
				param["name"] = "Split";
				param["id"] = "split";
				param["valueMin"] = "1";
				param["valueMax"] = "2";
				// Orientation names map to split codes: "Horizontal" to 2 and "Vertical" to 1.
				Hashtable split = new Hashtable ();
				split["Horizontal"] = "2";
				split["Vertical"] = "1";
				((XmlElement)param["value"]).InnerText = (string)split[((OFXChoiceParameter)effectParam).Value.Name];
				break;
			case "Direction":
				if (((OFXChoiceParameter)effectParam).Value.Name == "In") {
					effect["reverse"] = "TRUE";
				}
				break;
			case "BorderSize":
				param["name"] = "Border";
				param["id"] = "borderwidth";
				param["valueMin"] = "0";
				param["valueMax"] = "10";
				((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value * 10).ToString (CultureInfo.InvariantCulture);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			}
		}
		
		/// <summary>
		/// Fills the effect table for a push slide transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyPushOn (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Push Slide";
			effect["category"] = "Slide";
			effect["wipecode"] = "1";
			effect["param_delegate"] = new ParamDelegate (ExportSonyPushOnParam);
		}
		
		private void ExportSonyPushOnParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				param["name"] = "Angle";
				param["id"] = "angleofpush";
				param["valueMin"] = "-360";
				param["valueMax"] = "360";
				// The choice index picks the angle: 0→0, 1→180, 2→270, 3→90. An index outside 0–3
				// throws IndexOutOfRangeException.
				int[] directions = new int[] {
					0,
					180,
					270,
					90
				};
				((XmlElement)param["value"]).InnerText = directions[((OFXChoiceParameter)effectParam).Value.Index].ToString ();
				break;
			case "BorderSize":
				double size = ((OFXDoubleParameter)effectParam).Value * 10;
				param["name"] = "Border";
				param["id"] = "borderwidth";
				param["valueMin"] = "0";
				param["valueMax"] = "10";
				((XmlElement)param["value"]).InnerText = size.ToString (CultureInfo.InvariantCulture);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			}
		}
		
		/// <summary>
		/// Reuses the slide setup, including its app-specific data, and then swaps in its own
		/// parameter handler.
		/// </summary>
		private void ExportSonyPushOff (Hashtable effect)
		{
			ExportSonySlide (effect);
			effect["param_delegate"] = new ParamDelegate (ExportSonyPushOffParam);
		}
		
		private void ExportSonyPushOffParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				param["name"] = "Angle";
				param["id"] = "variable-0";
				param["valueMin"] = "0";
				param["valueMax"] = "2880";
				// A different index-to-angle table: 0→180, 1→0, 2→90, 3→270.
				int[] directions = new int[] {
					180,
					0,
					90,
					270
				};
				((XmlElement)param["value"]).InnerText = directions[((OFXChoiceParameter)effectParam).Value.Index].ToString ();
				break;
			case "BorderSize":
				// A border is not exported here; any positive border size is only logged.
				if (((OFXDoubleParameter)effectParam).Value * 10 > 0) {
					log (string.Format (Fcp7ExportRes.IgnoreLogEventPushOffBorder,
					                    trackEvent.Start, trackEvent.Track.DisplayIndex));						
				}
				break;
			}
		}

		/// <summary>
		/// Fills the effect table for a swap slide transition and sets its parameter handler.
		/// </summary>
		private void ExportSonySwap (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Swap Slide";
			effect["category"] = "Slide";
			effect["wipecode"] = "2";
			effect["param_delegate"] = new ParamDelegate (ExportSonySwapParam);
		}
		
		private void ExportSonySwapParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Direction":
				param["name"] = "Angle";
				param["id"] = "angleofswap";
				param["valueMin"] = "-360";
				param["valueMax"] = "360";
				// Same index-to-angle table as push on: 0→0, 1→180, 2→270, 3→90.
				int[] directions = new int[] {
					0,
					180,
					270,
					90
				};
				((XmlElement)param["value"]).InnerText = directions[((OFXChoiceParameter)effectParam).Value.Index].ToString ();
				break;
			case "BorderSize":
				double size = ((OFXDoubleParameter)effectParam).Value * 10;
				param["name"] = "Border";
				param["id"] = "borderwidth";
				param["valueMin"] = "0";
				param["valueMax"] = "10";
				((XmlElement)param["value"]).InnerText = size.ToString (CultureInfo.InvariantCulture);
				break;
			case "BorderColor":
				ExportBorderColorParam ((OFXRGBParameter)effectParam, param);
				break;
			}
		}
		
		/// <summary>
		/// Fills the effect table for an edge wipe transition and sets its parameter handler.
		/// </summary>
		private void ExportSonyLinearWipe (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Edge Wipe";
			effect["category"] = "Wipe";
			effect["wipecode"] = "2";
			effect["param_delegate"] = new ParamDelegate (ExportSonyLinearWipeParam);
		}
		
		private void ExportSonyLinearWipeParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "Angle":
				param["name"] = "Angle";
				param["id"] = "directionofwipe";
				param["valueMin"] = "-360";
				param["valueMax"] = "360";
				// The angle is shifted by +90 and wrapped above 360. Example: 300 gives 390, which
				// becomes 30.
				double val = ((OFXDoubleParameter)effectParam).Value + 90;
				if (val > 360) {
					val -= 360;
				}
				((XmlElement)param["value"]).InnerText = val.ToString (CultureInfo.InvariantCulture);
				break;
			case "Feather":
				// A feather of 0 leaves the parameter unfilled and adds no soft border.
				if (((OFXDoubleParameter)effectParam).Value == 0) {
					return;
				}
				ExportBorderSizeParam ((OFXDoubleParameter)effectParam, param);
				
				XmlElement eltValue = doc.CreateElement ("value");
				// Any nonzero feather also adds a "Feather Edges" parameter set to TRUE.
				eltValue.InnerText = true.ToString ().ToUpper ();
				((List<XmlElement>)effect["params"]).Add (
						ExportParameter ("softborder", "Feather Edges", eltValue, null, null));
				break;
			}
		}

		/// <summary>
		/// Only name, id and category change, so the defaults of wipecode 0 and wipeaccuracy 100
		/// stay.
		/// </summary>
		private void ExportCrossDissolve (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Cross Dissolve";
			effect["category"] = "Dissolve";
		}
		
		/// <summary>
		/// Logs cross-effect settings with no equivalent: an ApplyTo other than "Both", a positive
		/// fade range, and source and destination settings that differ.
		/// </summary>
		private void CheckCrossEffectZoomCorrectness (OFXEffect effect, TrackEvent trackEvent)
		{
			if (((OFXChoiceParameter)effect["ApplyTo"]).Value.Name != "Both") {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventCrossEffectApplyTo, trackEvent));
			}
			if (((OFXDoubleParameter)effect["FadeRange"]).Value > 0) {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventCrossEffectFadeRange,
					trackEvent.Start, trackEvent.Track.DisplayIndex));				
			}
			if (((OFXDouble2DParameter)effect["EffectSettingsSource"]).Value.X != ((OFXDouble2DParameter)effect["EffectSettingsDestination"]).Value.X
			    || ((OFXDouble2DParameter)effect["EffectSettingsSource"]).Value.Y != ((OFXDouble2DParameter)effect["EffectSettingsDestination"]).Value.Y) {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventCrossEffectCenter,
					trackEvent.Start, trackEvent.Track.DisplayIndex));				
			}
		}
		
		/// <summary>
		/// Fills the effect table for a cross zoom transition and sets its parameter handler.
		/// </summary>
		private void ExportCrossEffectZoom (Hashtable effect)
		{
			effect["name"] = effect["id"] = "Cross Zoom";
			effect["category"] = "3D Simulation";
			effect["wipecode"] = "17";
			effect["param_delegate"] = new ParamDelegate (ExportCrossEffectZoomParam);
		}
		
		private void ExportCrossEffectZoomParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			// Zoom is written as a percentage of the parameter's maximum. Example: value 2 with
			// max 8 gives 25.
			case "EffectSettingsMaxZoom":
				param["name"] = "Zoom";
				param["id"] = "zoom";
				param["valueMin"] = "0";
				param["valueMax"] = "100";
				
				((XmlElement)param["value"]).InnerText = (((OFXDoubleParameter)effectParam).Value
					/ ((OFXDoubleParameter)effectParam).Max * 100).ToString (CultureInfo.InvariantCulture);
				break;
			case "EffectSettingsSource":
				ExportCenterParam ((OFXDouble2DParameter)effectParam, param);
				// The source setting writes the center and also adds a Blur parameter fixed at 0
				// within 0–20.
				XmlElement eltValue = doc.CreateElement ("value");
				eltValue.InnerText = 0.ToString ();
				((List<XmlElement>)effect["params"]).Add (ExportParameter ("radius", "Blur", eltValue, 0.ToString (), 20.ToString ()));
				break;
			}
		}
		
		/// <summary>
		/// Same checks as the zoom variant, without the center comparison.
		/// </summary>
		private void CheckCrossEffectBlurCorrectness (OFXEffect effect, TrackEvent trackEvent)
		{
			if (((OFXChoiceParameter)effect["ApplyTo"]).Value.Name != "Both") {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventCrossEffectApplyTo, trackEvent));
			}
			if (((OFXDoubleParameter)effect["FadeRange"]).Value > 0) {
				log (string.Format (Fcp7ExportRes.IgnoreLogEventCrossEffectFadeRange,
					trackEvent.Start, trackEvent.Track.DisplayIndex));				
			}
		}
		
		/// <summary>
		/// Reuses the cross zoom setup and swaps in the blur parameter handler.
		/// </summary>
		private void ExportCrossEffectBlur (Hashtable effect)
		{
			ExportCrossEffectZoom (effect);
			effect["param_delegate"] = new ParamDelegate (ExportCrossEffectBlurParam);
		}
		
		private void ExportCrossEffectBlurParam (OFXParameter effectParam, Hashtable param, Hashtable effect,
			TrackEvent trackEvent)
		{
			switch (effectParam.Name) {
			case "EffectSettingsMaxBlur":
				param["name"] = "Blur";
				param["id"] = "radius";
				param["valueMin"] = "0";
				param["valueMax"] = "20";
				// Max blur is scaled by 20: 0.5 becomes 10. A Zoom parameter fixed at 0 is added
				// beside it.
				double max = ((OFXDoubleParameter)effectParam).Value * 20;
				((XmlElement)param["value"]).InnerText = max.ToString (CultureInfo.InvariantCulture);
				
				XmlElement eltValue = doc.CreateElement ("value");
				eltValue.InnerText = 0.ToString ();
				((List<XmlElement>)effect["params"]).Add (ExportParameter ("zoom", "Zoom", eltValue, 0.ToString (), 100.ToString ()));
				break;
			}
		}
	
		/// <summary>
		/// Template for a parameter handler's output: empty name, id and range, and a detached
		/// value element to fill.
		/// </summary>
		private Hashtable createParamHashTable ()
		{
			return new Hashtable () {
				{"name", null},
				{"id", null},
				{"valueMin", null},
				{"valueMax", null},
				{"value", doc.CreateElement ("value")}
			};
		}

		/// <summary>
		/// Writes a video transition effect from a table of defaults. With a dissolve on the track
		/// it becomes a cross dissolve, and a Vegas transition there is only logged. Otherwise it
		/// becomes a fade-in/fade-out dissolve with threshold 50 and soft 100.
		/// </summary>
		private XmlElement ExportVideoTransitionEffect (XmlElement eltParent, bool trackHasDissolve, Effect transition, TrackEvent trackEvent)
		{
			Hashtable effect = new Hashtable ();
			effect["type"] = "transition";
			effect["name"] = null;
			effect["id"] = null;
			effect["category"] = null;
			effect["wipecode"] = "0";
			effect["wipeaccuracy"] = "100";
			effect["reverse"] = "FALSE";
			effect["appspecificdata"] = null;
			effect["params"] = new List<XmlElement> ();
			
			// The transition's own type is not translated in either dissolve case; it only changes
			// whether a log entry is written.
			if (trackHasDissolve) {
				if (transition == null) {
					ExportCrossDissolve (effect);
				} else {
					ExportCrossDissolve (effect);
					log (string.Format (Fcp7ExportRes.IgnoreLogEventTransitionEffect, transition.Description, trackEvent.Start, trackEvent.Track.DisplayIndex));
				}
			} else {
				effect["name"] = effect["id"] = "Fade In Fade Out Dissolve";
				effect["category"] = "Dissolve";
				
				XmlElement eltThresholdValue = doc.CreateElement ("value");
				eltThresholdValue.InnerText = 50.ToString ();
				((List<XmlElement>)effect["params"]).Add (ExportParameter ("threshold", "Threshold", eltThresholdValue, 0.ToString(), 100.ToString()));

				XmlElement eltSoftValue = doc.CreateElement ("value");
				eltSoftValue.InnerText = 100.ToString ();
				((List<XmlElement>)effect["params"]).Add (ExportParameter ("soft", "Soft", eltSoftValue, 0.ToString(), 100.ToString()));
			}
			
			XmlElement eltEffect = ExportEffect (eltParent, (string)effect["name"], (string)effect["id"], (string)effect["category"], (string)effect["type"], "video");
			
			// Null entries are left out, which is how the slide setup drops wipecode and
			// wipeaccuracy.
			if (effect["appspecificdata"] != null) { 
				eltEffect.AppendChild ((XmlElement)effect["appspecificdata"]);
			}
			if (effect["wipecode"] != null) {
				XmlHelper.ChildString (eltEffect, "wipecode", (string)effect["wipecode"]);
			}
			if (effect["wipeaccuracy"] != null) {
				XmlHelper.ChildString (eltEffect, "wipeaccuracy", (string)effect["wipeaccuracy"]);
			}
			// The transition is written to run across its whole span, from ratio 0 to 1.
			XmlHelper.ChildString (eltEffect, "startratio", "0");
			XmlHelper.ChildString (eltEffect, "endratio", "1");
			XmlHelper.ChildString (eltEffect, "reverse", (string)effect["reverse"]);
			
			// Extra parameters collected in the table are appended after the fixed effect fields.
			foreach (XmlElement eltParam in (List<XmlElement>)effect["params"]) {
				eltEffect.AppendChild (eltParam);
			}

			return eltEffect;
		}

		/// <summary>
		/// Premultiplied alpha is written as "black", and any value not listed is written as
		/// "straight".
		/// </summary>
		private string AlphaType2str (VideoAlphaType alpha)
		{
			switch (alpha) {
			case VideoAlphaType.None:
				return "none";
			case VideoAlphaType.Straight:
				return "straight";
			case VideoAlphaType.Premultiplied:
				return "black";
			default:
				return "straight";
			}
		}

		/// <summary>
		/// Writes empty logginginfo and labels blocks. A null or empty comment gives four empty
		/// master comments; otherwise only the first one is written, holding the comment.
		/// </summary>
		private void ExportLogInfoAndComment (XmlElement parent, string comment)
		{
			XmlElement eltLoggingInfo = XmlHelper.AddChild (parent, "logginginfo");
			XmlHelper.AddChild (eltLoggingInfo, "scene");
			XmlHelper.AddChild (eltLoggingInfo, "shottake");
			XmlHelper.AddChild (eltLoggingInfo, "lognote");
			XmlHelper.ChildString (eltLoggingInfo, "good", "FALSE");
			XmlElement eltLabels = XmlHelper.AddChild (parent, "labels");
			XmlHelper.AddChild (eltLabels, "label2");
			if ((comment == null) || (comment.Length == 0)) {
				XmlElement eltComments = XmlHelper.AddChild (parent, "comments");
				XmlHelper.AddChild (eltComments, "mastercomment1");
				XmlHelper.AddChild (eltComments, "mastercomment2");
				XmlHelper.AddChild (eltComments, "mastercomment3");
				XmlHelper.AddChild (eltComments, "mastercomment4");
			} else {
				XmlElement eltComments = XmlHelper.AddChild (parent, "comments");
				XmlHelper.ChildString (eltComments, "mastercomment1", comment);
			}
		}
		
		/// <summary>
		/// A marker is a single point: out is -1. Markers get a fixed color with alpha 0.
		/// </summary>
		private void ExportMarker (XmlElement parent, Marker marker)
		{
			XmlElement itemMarker = XmlHelper.AddChild (parent, "marker");
			
			XmlHelper.ChildString (itemMarker, "name", marker.Label);
			XmlHelper.ChildString (itemMarker, "in", marker.Position.FrameCount.ToString ());
			XmlHelper.ChildString (itemMarker, "out", "-1");
			XmlElement eltColor = XmlHelper.AddChild (itemMarker, "color");
			XmlHelper.ChildInt32 (eltColor, "alpha", 0);
			XmlHelper.ChildInt32 (eltColor, "red", 255);
			XmlHelper.ChildInt32 (eltColor, "green", 127);
			XmlHelper.ChildInt32 (eltColor, "blue", 0);

		}
		
		/// <summary>
		/// Writes every media marker onto the clip, each as a point marker.
		/// </summary>
		private void ExportMarkers (XmlElement parent, MediaMarkerList Markers)
		{
			foreach (MediaMarker marker in Markers) {
				ExportMarker (parent, marker);
			}
		}
		
		/// <summary>
		/// A region becomes a marker with a range. Example: position 100 and length 50 give in 100
		/// and out 150, with a fixed color different from plain markers.
		/// </summary>
		private void ExportRegion (XmlElement parent, Region region)
		{
			XmlElement itemMarker = XmlHelper.AddChild (parent, "marker");
			XmlHelper.ChildString (itemMarker, "name", region.Label);
			XmlHelper.ChildString (itemMarker, "in", region.Position.FrameCount.ToString ());
			XmlHelper.ChildString (itemMarker, "out", (region.Position.FrameCount + region.Length.FrameCount).ToString ());
			XmlElement eltColor = XmlHelper.AddChild (itemMarker, "color");
			XmlHelper.ChildInt32 (eltColor, "alpha", 0);
			XmlHelper.ChildInt32 (eltColor, "red", 48);
			XmlHelper.ChildInt32 (eltColor, "green", 191);
			XmlHelper.ChildInt32 (eltColor, "blue", 72);			
		}
		
		/// <summary>
		/// Writes every media region onto the clip, each as a ranged marker.
		/// </summary>
		private void ExportRegions (XmlElement parent, MediaRegionList Regions)
		{
			foreach (MediaRegion region in Regions) {
				ExportRegion (parent, region);
			}
		}
		
		/// <summary>
		/// Adds a file element before sourcetrack. The first time a file id appears it writes the
		/// full description (name, path, rate, duration, timecode, media); later calls write only
		/// the id. For a subclip the parent media's path and length are used.
		/// </summary>
		private void ExportFile (XmlElement parent, MediaStream stream)
		{
			string filePath = stream.Parent.FilePath;
			long filelength = stream.Length.FrameCount;
			if (stream.Parent.IsSubclip ()) {
				Subclip subclip = (Subclip)stream.Parent;
				filePath = subclip.ParentMedia.FilePath;
				filelength = subclip.ParentMedia.Length.FrameCount;
			}

			string fileId = Path.GetFileNameWithoutExtension (filePath);
			XmlElement eltFile = AddChildBefore (parent, "file", "sourcetrack");
			eltFile.SetAttribute ("id", fileId);

			// The list is shared across the whole export, so each source file is described once no
			// matter how many clips use it.
			if (exportedFiles.Contains (fileId)) {
				return;
			}
			exportedFiles.Add (fileId);
			
			double frameRate = (stream.MediaType == MediaType.Video) ? ((VideoStream)stream).FrameRate : projectFrameRate;
			XmlHelper.ChildString (eltFile, "name", Path.GetFileName (filePath));
			XmlHelper.ChildString (eltFile, "pathurl", VegasCommon.GetExportPath(filePath));
			// File rates and timecodes use the inverted child order (timebase first), unlike the
			// sequence and clipitems.
			ExportFrameRate (eltFile, frameRate, frameRatePropertyOrder.Inverted);
			XmlHelper.ChildString (eltFile, "duration", filelength.ToString ());
			ExportStartTC (eltFile, frameRate, stream.Parent.TimecodeIn, frameRatePropertyOrder.Inverted);
			
			ExportFileMedia (eltFile, stream);
		}

		/// <summary>
		/// Describes the file's media: the first video stream's duration and size, and one audio
		/// element per channel of the first audio stream, each marked as a single channel.
		/// </summary>
		private void ExportFileMedia (XmlElement eltFile, MediaStream stream)
		{
			Media media = stream.Parent;
			XmlElement eltMedia = XmlHelper.AddChild (eltFile, "media");
			VideoStream videoStream = media.GetVideoStreamByIndex (0);
			// The HasVideo check comes first, so the stream is read only when the media reports
			// video. A subclip reports the parent's full length.
			if (media.HasVideo () && !videoStream.IsOffline) {
				XmlElement eltMediaVideo = XmlHelper.AddChild (eltMedia, "video");
				XmlHelper.ChildString (eltMediaVideo, "duration",
				                       (media.IsSubclip () ? ((Subclip)media).ParentMedia.Length.FrameCount 
				                        : videoStream.Length.FrameCount).ToString ());
				XmlElement eltMediaVideoSampleChar = XmlHelper.AddChild (eltMediaVideo, "samplecharacteristics");
				XmlHelper.ChildString (eltMediaVideoSampleChar, "width", videoStream.Width.ToString ());
				XmlHelper.ChildString (eltMediaVideoSampleChar, "height", videoStream.Height.ToString ());
			}
			AudioStream audioStream = media.GetAudioStreamByIndex (0);
			if (media.HasAudio () && !audioStream.IsOffline) {
				// Stereo produces two audio elements, each with channelcount 1.
				for (int i = 0; i < audioStream.Channels; i++) {
					XmlElement eltMediaAudio = XmlHelper.AddChild (eltMedia, "audio");
					XmlElement eltMediaAudioSampleChar = XmlHelper.AddChild (eltMediaAudio, "samplecharacteristics");
					XmlHelper.ChildString (eltMediaAudioSampleChar, "samplerate", audioStream.SampleRate.ToString ());
					XmlHelper.ChildString (eltMediaAudioSampleChar, "depth", audioStream.BitDepth.ToString ());
					XmlHelper.ChildString (eltMediaAudio, "channelcount", "1");
				}
			}
		}
		
		/// <summary>
		/// Creates a child and inserts it before the first direct child with the given name. When
		/// no such child exists, InsertBefore with a null reference appends it at the end.
		/// </summary>
		private XmlElement AddChildBefore (XmlElement parent, string newChildName, string refChildName)
		{
			XmlElement newChild = doc.CreateElement (newChildName);
			// The "./" path limits the search to direct children.
			XmlElement refChild = (XmlElement)parent.SelectSingleNode ("./" + refChildName);
			parent.InsertBefore (newChild, refChild);
			return newChild;
		}
		
		/// <summary>
		/// Child order for rate elements: Normal writes ntsc then timebase; Inverted writes
		/// timebase then ntsc.
		/// </summary>
		enum frameRatePropertyOrder{
			Normal,
			Inverted
		};
		/// <summary>
		/// Writes a rate with the NTSC flag from VegasCommon and the timebase as the rate rounded
		/// to an integer.
		/// </summary>
		private XmlElement ExportFrameRate (XmlElement parent, double rate, frameRatePropertyOrder order)
		{
			XmlElement eltRate = XmlHelper.AddChild (parent, "rate");
			XmlHelper.ChildString (eltRate, "ntsc", VegasCommon.IsNTSC (rate).ToString().ToUpper ());
			XmlElement eltTimeBase = doc.CreateElement ("timebase");
			// Example: 29.97 gives a timebase of 30, and 25 stays 25.
			eltTimeBase.InnerText = Math.Round (rate).ToString ();
			if (order == frameRatePropertyOrder.Normal) {
				eltRate.AppendChild (eltTimeBase);
			} else {
				eltRate.PrependChild (eltTimeBase);
			}
			return eltRate;
		}
		
		/// <summary>
		/// Writes in as the start frame and out as start plus duration. Example: 100 and 50 give in
		/// 100 and out 150.
		/// </summary>
		private void ExportInOut (XmlElement parent, Timecode start, Timecode duration)
		{
			XmlHelper.ChildString (parent, "in", start.FrameCount.ToString ());
			Timecode end = start + duration;
			XmlHelper.ChildString (parent, "out", end.FrameCount.ToString ());
		}
		
		/// <summary>
		/// Writes a timecode: rate, frame count, source and display format. The position of source
		/// relative to displayformat depends on the order flag, matching the rate's child order.
		/// </summary>
		private void ExportStartTC (XmlElement parent, double framerate, Timecode timecode, frameRatePropertyOrder order)
		{
			XmlElement eltTimeCode = XmlHelper.AddChild (parent, "timecode");
			ExportFrameRate (eltTimeCode, framerate, order);
			XmlHelper.ChildString (eltTimeCode, "frame", timecode.FrameCount.ToString ());
			XmlElement eltDisplay = doc.CreateElement ("displayformat");
			// VegasCommon.IsDropFrame on the frame rate decides DF or NDF; the timecode value
			// itself is not consulted.
			eltDisplay.InnerText = VegasCommon.IsDropFrame (framerate) ? "DF" : "NDF";
			eltTimeCode.AppendChild (eltDisplay);
			XmlElement eltSource = doc.CreateElement ("source");
			eltSource.InnerText = "source";
			// Normal places source before displayformat; Inverted places it after.
			if (order == frameRatePropertyOrder.Normal) {
				eltTimeCode.InsertBefore (eltSource, eltDisplay);
			} else {
				eltTimeCode.InsertAfter (eltSource, eltDisplay);
			}
		}
	}
}

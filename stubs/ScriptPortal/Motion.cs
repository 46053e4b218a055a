// Plain stand-in of the host's scripting API: pan/crop keyframes of a video event, kept in time
// order; the first one frames the whole media frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ScriptPortal.Vegas
{
    public enum VideoKeyframeType { Linear, Fast, Slow, Smooth, Sharp, Hold }

    public class VideoMotionVertex
    {
        public VideoMotionVertex(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }

    public class VideoMotionBounds
    {
        public VideoMotionBounds(float topLeftX, float topLeftY, float topRightX, float topRightY,
            float bottomRightX, float bottomRightY, float bottomLeftX, float bottomLeftY)
        {
            TopLeft = new VideoMotionVertex(topLeftX, topLeftY);
            TopRight = new VideoMotionVertex(topRightX, topRightY);
            BottomRight = new VideoMotionVertex(bottomRightX, bottomRightY);
            BottomLeft = new VideoMotionVertex(bottomLeftX, bottomLeftY);
        }

        public VideoMotionVertex TopLeft { get; }
        public VideoMotionVertex TopRight { get; }
        public VideoMotionVertex BottomRight { get; }
        public VideoMotionVertex BottomLeft { get; }
    }

    public class VideoMotionKeyframe
    {
        public VideoMotionKeyframe(Project project, Timecode position)
        {
            Position = position;
            Bounds = new VideoMotionBounds(0, 0, 0, 0, 0, 0, 0, 0);
            Center = new VideoMotionVertex(0, 0);
        }

        public Timecode Position { get; set; }
        public VideoMotionBounds Bounds { get; set; }
        public VideoMotionVertex TopLeft { get { return Bounds.TopLeft; } }
        public VideoMotionVertex TopRight { get { return Bounds.TopRight; } }
        public VideoMotionVertex BottomRight { get { return Bounds.BottomRight; } }
        public VideoMotionVertex BottomLeft { get { return Bounds.BottomLeft; } }
        public VideoMotionVertex Center { get; set; }
        public double Rotation { get; set; }
        public double Smoothness { get; set; }
        public VideoKeyframeType Type { get; set; }

        internal void CopyFrom(VideoMotionKeyframe other)
        {
            Bounds = new VideoMotionBounds(other.TopLeft.X, other.TopLeft.Y, other.TopRight.X, other.TopRight.Y,
                other.BottomRight.X, other.BottomRight.Y, other.BottomLeft.X, other.BottomLeft.Y);
            Center = new VideoMotionVertex(other.Center.X, other.Center.Y);
            Rotation = other.Rotation;
            Smoothness = other.Smoothness;
            Type = other.Type;
        }
    }

    public class VideoMotionKeyframes : IEnumerable<VideoMotionKeyframe>
    {
        private readonly VideoEvent owner;
        private readonly List<VideoMotionKeyframe> list = new List<VideoMotionKeyframe>();

        internal VideoMotionKeyframes(VideoEvent owner) { this.owner = owner; }

        private List<VideoMotionKeyframe> Items
        {
            get
            {
                // The first keyframe frames the whole media frame of the event's video.
                VideoStream stream = owner.ActiveTake?.MediaStream as VideoStream;
                if (list.Count == 0 && stream != null)
                {
                    float w = stream.Width, h = stream.Height;
                    VideoMotionKeyframe first = new VideoMotionKeyframe(owner.Project, new Timecode(owner.Project, 0))
                    {
                        Bounds = new VideoMotionBounds(0, 0, w, 0, w, h, 0, h),
                        Center = new VideoMotionVertex(w / 2, h / 2)
                    };
                    list.Add(first);
                }
                return list;
            }
        }

        public int Count { get { return Items.Count; } }
        public VideoMotionKeyframe this[int index] { get { return Items[index]; } }

        /// <summary>Adds in time order; a new keyframe takes the values of the one before it.</summary>
        public void Add(VideoMotionKeyframe keyframe)
        {
            List<VideoMotionKeyframe> items = Items;
            VideoMotionKeyframe before = items.LastOrDefault(k => k.Position.Nanos <= keyframe.Position.Nanos) ?? items.FirstOrDefault();
            if (before != null) keyframe.CopyFrom(before);
            int at = items.FindIndex(k => k.Position.Nanos > keyframe.Position.Nanos);
            items.Insert(at < 0 ? items.Count : at, keyframe);
        }

        internal void CloneInto(VideoMotionKeyframes other, Project project)
        {
            foreach (VideoMotionKeyframe keyframe in list)
            {
                VideoMotionKeyframe copy = new VideoMotionKeyframe(project, keyframe.Position.Copy(project));
                copy.CopyFrom(keyframe);
                other.list.Add(copy);
            }
        }

        public IEnumerator<VideoMotionKeyframe> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class VideoMotion
    {
        internal VideoMotion(VideoEvent owner)
        {
            Keyframes = new VideoMotionKeyframes(owner);
        }

        public VideoMotionKeyframes Keyframes { get; }
        public bool ScaleToFill { get; set; }

        internal void CloneInto(VideoMotion other, Project project)
        {
            other.ScaleToFill = ScaleToFill;
            Keyframes.CloneInto(other.Keyframes, project);
        }
    }
}

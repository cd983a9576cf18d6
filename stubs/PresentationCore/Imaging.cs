// Stand-in for WPF imaging (PresentationCore), which Mono does not have: just the types the
// add-in's ribbon code uses. The decoder reads an icon file's header to know how many frames it
// holds; it draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None = 0
    }

    public enum BitmapCacheOption
    {
        None = 2
    }

    public abstract class BitmapSource : ImageSource
    {
    }

    public class BitmapFrame : BitmapSource
    {
        internal BitmapFrame()
        {
        }
    }

    public class BitmapDecoder
    {
        private readonly ReadOnlyCollection<BitmapFrame> frames;

        private BitmapDecoder(IList<BitmapFrame> frames)
        {
            this.frames = new ReadOnlyCollection<BitmapFrame>(frames);
        }

        public ReadOnlyCollection<BitmapFrame> Frames { get { return frames; } }

        /// <summary>
        /// Reads an icon (ICONDIR header and its 16-byte entries): one frame for each entry.
        /// </summary>
        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            if (bitmapStream == null)
            {
                throw new ArgumentNullException("bitmapStream");
            }
            BinaryReader reader = new BinaryReader(bitmapStream);
            List<BitmapFrame> frames = new List<BitmapFrame>();
            try
            {
                int reserved = reader.ReadUInt16();
                int type = reader.ReadUInt16();
                int count = reader.ReadUInt16();
                if (reserved != 0 || type != 1 || count == 0)
                {
                    throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
                }
                for (int i = 0; i < count; i++)
                {
                    if (reader.ReadBytes(16).Length < 16)
                    {
                        throw new EndOfStreamException();
                    }
                    frames.Add(new BitmapFrame());
                }
            }
            catch (EndOfStreamException)
            {
                throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
            }
            return new BitmapDecoder(frames);
        }
    }
}

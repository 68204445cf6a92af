// Replacement for Id3Lib and Mp3Lib, written for this project (see README): it hands on to
// TagLibSharp. Mp3File reads an audio file's tag, and TagHandler gives its first picture.
// Only the members the project uses.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mp3Lib
{
    public class Mp3File
    {
        private readonly Id3Lib.TagModel tagModel;

        /// <summary>Reads the file's tag; throws when the file cannot be read as audio.</summary>
        public Mp3File(string fileName)
        {
            using (TagLib.File file = TagLib.File.Create(fileName))
            {
                if (file.Properties == null || (file.Properties.MediaTypes & TagLib.MediaTypes.Audio) == 0)
                    throw new InvalidDataException("Not an audio file: " + fileName);
                List<byte[]> pictures = new List<byte[]>();
                foreach (TagLib.IPicture picture in file.Tag.Pictures)
                {
                    if (picture != null && picture.Data != null && picture.Data.Count > 0)
                        pictures.Add(picture.Data.Data);
                }
                tagModel = new Id3Lib.TagModel(pictures);
            }
        }

        public Id3Lib.TagModel TagModel
        {
            get { return tagModel; }
        }
    }
}

namespace Id3Lib
{
    /// <summary>What was read from a file's tag: here, its pictures' bytes in tag order.</summary>
    public class TagModel
    {
        internal readonly List<byte[]> Pictures;

        internal TagModel(List<byte[]> pictures)
        {
            Pictures = pictures;
        }
    }

    public class TagHandler
    {
        private readonly TagModel tagModel;

        public TagHandler(TagModel tagModel)
        {
            if (tagModel == null)
                throw new ArgumentNullException("tagModel");
            this.tagModel = tagModel;
        }

        /// <summary>The first embedded picture's bytes, or null when there is none.</summary>
        public byte[] PictureData
        {
            get { return tagModel.Pictures.Count > 0 ? tagModel.Pictures[0] : null; }
        }
    }
}

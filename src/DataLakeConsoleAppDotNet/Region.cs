/*
 * Describes a byte range to copy as a source offset, a length and a destination offset. Split
 * breaks a long range into consecutive pieces whose source and destination offsets advance
 * together. CopiedLength and Finished are progress fields that start at zero and false.
 */
using System;
using System.Collections.Generic;

namespace DataLakeConsoleAppDotNet
{
    public class Region
    {
        public Region(long sourceOffset, long length, long desOffset)
        {
            this.SourceOffset = sourceOffset;
            this.DestinationOffset = desOffset;
            this.Length = length;
            this.Finished = false;
        }

        public long SourceOffset { get; private set; }

        public long DestinationOffset { get; private set; }

        public long Length { get; private set; }

        public long CopiedLength { get; set; }

        public bool Finished { get; set; }

        /// <summary>
        /// Cuts into roughly equal parts no longer than maxRegionLength, with the remainder in the
        /// last part. Example: length 10, max 4 gives 3 parts of 4, 4, 2. Destination offsets of
        /// the parts start at this region's DestinationOffset.
        /// </summary>
        public IEnumerable<Region> Split(long maxRegionLength)
        {
            if (this.Length > maxRegionLength)
            {
                // Both values use ceiling division. For example, 9 bytes starting at 100 with max
                // 4 gives splitCount 3 and regionLength (9+2)/3 = 3, so the parts start at 100,
                // 103 and 106.
                var splitCount = (int)Math.Ceiling(((double)this.Length / (double)maxRegionLength));
                var regionLength = (long)((this.Length + splitCount - 1) / splitCount);

                var sourceOffset = this.SourceOffset;
                long destOffset = this.DestinationOffset;
                long remainingLength = this.Length;
                for (var i = 0; i < splitCount - 1; i++)
                {
                    yield return new Region(sourceOffset, regionLength, destOffset);
                    sourceOffset += regionLength;
                    destOffset += regionLength;
                    remainingLength -= regionLength;
                }
                // The last part takes whatever length is left, which can be shorter than
                // regionLength.
                yield return new Region(sourceOffset, remainingLength, destOffset);
            }
            else
            {
                // A range already within the limit is yielded as this same object, not a copy.
                yield return this;
            }
        }

        public override string ToString()
        {
            // The end offset is inclusive, so source 100 with length 3 prints 100 - 102.
            return this.SourceOffset.ToString() + " - " + (this.SourceOffset + this.Length - 1).ToString();
        }
    }
}

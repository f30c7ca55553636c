/*
 * Pairs an image id with its bytes and converts both to and from one text value: the id escaped
 * with the serializer's wildcards, then ValueSeparator, then the bytes in base64.
 */
using Common.Lib.Serialization;

namespace Common.Lib.Core
{
    public class ReferencedImageData
    {
        public string ImageId { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// ImageId (with wildcards)¬Data (base64): holds none of | · { }
        /// </summary>
        public override string ToString()
        {
            return QueryResultSerializer.AddWildcards(ImageId) + QueryResultSerializer.ValueSeparator + QueryResultSerializer.EncodeTo64(Data);
        }

        public static ReferencedImageData FromString(string value)
        {
            // Splits on the separator's first character and takes parts 0 and 1. This depends on
            // ToString having escaped the id first.
            string[] parts = value.Split(QueryResultSerializer.ValueSeparator[0]);
            return new ReferencedImageData()
            {
                ImageId = QueryResultSerializer.ReplaceWildcards(parts[0]),
                Data = QueryResultSerializer.DecodeFrom64ToByteArray(parts[1])
            };
        }
    }
}

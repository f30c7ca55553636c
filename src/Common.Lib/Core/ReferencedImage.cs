/*
 * Image reference that AdaptValue writes as just its Id.
 */
namespace Common.Lib.Core
{
    public class ReferencedImage
    {
        public string Id { get; set; }
    }
}

/*
 * Pairs a numeric motion id with a file path that defaults to empty.
 */
namespace RenraDex.Core.Models.C3
{
    public class MotionDefinition
    {
        public int MotionId { get; set; }
        public string FilePath { get; set; } = string.Empty;
    }
}

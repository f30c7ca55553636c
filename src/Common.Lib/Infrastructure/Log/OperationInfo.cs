using System.Collections.Generic;
using System.Linq;

namespace Common.Lib.Infrastructure.Log
{
    public class OperationInfo
    {
        public List<string> Steps { get; set; } = new List<string>();

        public void AddStep(string step)
        {
            Steps.Add(step);
        }

        /// <summary>
        /// The steps joined with \n: the header holds it after T¬, with wildcards
        /// </summary>
        public override string ToString()
        {
            // A step that contains a newline comes back as two steps after FromString.
            return string.Join("\n", Steps);
        }

        public static OperationInfo FromString(string value)
        {
            // Empty text gives no steps, not one empty step. A trace holding a single empty step
            // therefore comes back empty.
            return new OperationInfo() { Steps = value.Length == 0 ? new List<string>() : value.Split('\n').ToList() };
        }
    }
}

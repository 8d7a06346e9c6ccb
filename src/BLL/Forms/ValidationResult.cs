using System.Collections.Generic;

namespace BLL.Forms
{
    /// <summary>
    /// The mistakes found in a sent row.
    /// </summary>
    public class ValidationResult
    {
        public List<ControlError> Messages { get; set; } = new List<ControlError>();

        public bool IsValid()
        {
            return Messages.Count == 0;
        }

        public void Add(string name, string error)
        {
            Messages.Add(new ControlError { name = name, error = error });
        }
    }
}

using System.Windows.Forms;

namespace Renlera.Common.SmartControl
{
    public class scTextBox : TextBox
    {
    }

    /// <summary>
    /// A code box; Code is the code the box shows.
    /// </summary>
    public class scCodeTextBox : scTextBox
    {
        public string Code
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    /// <summary>
    /// A date box; Value is the date the box shows.
    /// </summary>
    public class scDateTextBox : scTextBox
    {
        public string Value
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    /// <summary>
    /// A number box; Value is the number the box shows.
    /// </summary>
    public class scScaleTextBox : scTextBox
    {
        public string Value
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}

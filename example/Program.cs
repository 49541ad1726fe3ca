/*
 * Builds a demo window that hosts one SwivelImage under a drop-down for the image kind, a Refresh
 * button and a status label. Optional command-line arguments set the username and then the server
 * name. Changing the selection sets ImageType, and Refresh calls RefreshImage. The label shows the
 * control's new size on ImageChanged, or the exception message on ImageError.
 */
using System;
using System.Windows.Forms;
using com.CydaLix.Taskbar.Image;

namespace Example
{
    /// <summary>
    /// A form that hosts the control as a user's program does. Arguments: [username [server name]].
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var image = new SwivelImage { Top = 40 };
            // Arguments are positional: one sets only Username, and two also set ServerName, e.g.
            // "demo b" gives Username "demo" and ServerName "b".
            if (args.Length > 0)
            {
                image.Username = args[0];
            }
            if (args.Length > 1)
            {
                image.ServerName = args[1];
            }

            var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 10, Top = 10 };
            kind.Items.AddRange(new object[] { ImageType.TURing, ImageType.Index, ImageType.StringRequest });
            // The selection is set before the handler below is attached, so this assignment does
            // not write ImageType back into the control.
            kind.SelectedItem = image.ImageType;
            kind.SelectedIndexChanged += (sender, e) => image.ImageType = (ImageType)kind.SelectedItem;

            var refresh = new Button { Text = "Refresh", Left = 140, Top = 9 };
            refresh.Click += (sender, e) => image.RefreshImage();

            var status = new Label { Left = 230, Top = 13, Width = 400 };
            image.ImageChanged += () => status.Text = image.Width + " x " + image.Height;
            image.ImageError += (sender, e) => status.Text = e.GetException().Message;

            var form = new Form { Text = "SwivelImage example", Width = 660, Height = 200 };
            form.Controls.AddRange(new Control[] { kind, refresh, status, image });
            // The first fetch waits until the form is shown, once Application.Run's message loop
            // is running.
            form.Shown += (sender, e) => image.RefreshImage();
            Application.Run(form);
        }
    }
}

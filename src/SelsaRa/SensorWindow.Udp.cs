/*
 * Opens and closes the UDP command socket through the checkbox, and sends a test version request
 * over it. TestSocketButton ticks the box, which creates the socket, then sends a numbered "$VE"
 * request and polls for UDP_ReplyText for up to about a second before printing whatever arrived.
 */
using System;
using System.Text;
using System.Threading;

namespace SelsaRa
{
    public partial class SensorWindow
    {
        // Ticked, the command box goes over UDP; the box is ticked exactly while the socket is open
        private void UDP_CommandEnCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (UDP_CommandEnCheckBox.Checked)
            {
                if (!UDP_CreateSocket())
                {
                    // Unticking runs this handler again, which closes any socket that is set.
                    UDP_CommandEnCheckBox.Checked = false;
                }
            }
            else if (UDP_Socket != null)
            {
                UDP_Socket.Close();
            }
        }

        private void TestSocketButton_Click(object sender, EventArgs e)
        {
            UDP_CommandEnCheckBox.Checked = true;
            if (!UDP_CommandEnCheckBox.Checked)
            {
                return;
            }
            UDP_ReplyText = null;
            CommandIndicatorCounter++;
            // The counter goes up first and is sent as four upper-case hex digits, so 26 becomes
            // "001A".
            byte[] sendbuf = Encoding.ASCII.GetBytes(RequestCommandStartString + CommandIndicatorCounter.ToString("X4") + "$VE\r\n");
            UDP_Socket.SendTo(sendbuf, UDP_EndPoint);
            for (int i = 0; i < 100 && UDP_ReplyText == null; i++)
            {
                Thread.Sleep(10);
            }
            UDP_CommnadReplyPrint();
        }

        private void CloseSocketButton_Click(object sender, EventArgs e)
        {
            UDP_CommandEnCheckBox.Checked = false;
            if (UDP_Socket != null)
            {
                UDP_Socket.Close();
            }
        }
    }
}

// Replacement of the UsbHid library for PC_Scope: a command for the stand-in device (see UsbHidDevice).
namespace UsbHid.USB.Classes.Messaging
{
    public class CommandMessage
    {
        public CommandMessage(byte command, byte[] parameters)
        {
            Command = command;
            Parameters = parameters;
        }

        public byte Command { get; private set; }
        public byte[] Parameters { get; private set; }
    }
}

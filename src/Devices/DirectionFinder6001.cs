using System;
using System.Text;
using SolmeRix.Communications;

namespace SolmeRix.Devices
{
    /// <summary>
    /// The DDF6001 of the DDF6000 series on a CI-V link. Its commands go to its CI-V address; of the
    /// messages on the link (a receiver may share it) only those from that address are its own. It
    /// reads the same DFBRG/DFHW/DFSW/DFPNL sentences as the DDF6002.
    /// </summary>
    class DirectionFinder6001 : DirectionFinder6002
    {
        private readonly byte address;

        public DirectionFinder6001(ComConnection connection, byte address)
            : base(connection)
        {
            this.address = address;
        }

        public override DF_TYPE Type
        {
            get { return DF_TYPE.DDF6001; }
        }

        /// <summary>
        /// The command "$&lt;number&gt;\r" goes as the data of a CI-V frame to the unit's address.
        /// </summary>
        protected override void SendDFCommand(int cmdNumber)
        {
            string s = "$" + cmdNumber.ToString() + "\r";
            MessageSend m = new MessageSend(Encoding.ASCII.GetBytes(s), Message.MessageType.CIV);
            m.SentTo = address.ToString();
            SendMessage(m);
        }

        protected override void OnMessageReceived(MessageEventArgs e)
        {
            if (e.Message.SentFrom == address.ToString() && e.Message.Data != null && e.Message.Data.Length > 0)
                base.OnMessageReceived(e);
        }
    }
}

/*
 * Lays out one chat message as two sub-template passes, a header line and then a body, each adding
 * blocks to the shared collection that is also returned. Colors are read again from configuration
 * on each call. The message direction picks the header color pair, and the body pair is set only
 * after the header pass, so the header must be computed first.
 */
using System.Windows.Forms;
using System.Drawing;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplateSkypeStyle : fenlerenViewTemplate
    {
        #region Fields (6) 

        /// <summary>
        /// These defaults apply only until the first CalcModule call; each call overwrites these
        /// fields with the configured values, passing the current value as the fallback.
        /// </summary>
        private Color mess_inc_back = Color.LightSkyBlue;
        private Color mess_inc_fore = Color.Blue;
        private Color mess_out_back = Color.LightGray;
        private Color mess_out_fore = Color.Black;
        private Color mess_body_back = Color.White;
        private Color mess_body_fore = Color.Black;

        #endregion Fields 

        #region Constructors (1) 

        public fenlerenViewTemplateSkypeStyle()
        {
        }

        #endregion Constructors 

        #region Methods (1) 

        // Public Methods (1) 

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            // With no arguments nothing is laid out, and coll comes back as it was passed in.
            if (values.Length == 0)
            {
                return coll;
            }
            dalreNorMessage message = (dalreNorMessage)values[0];

            mess_inc_back = ConfigParser.Instance.ReadColorValue("interface_mess_inc_back_color", mess_inc_back);
            mess_inc_fore = ConfigParser.Instance.ReadColorValue("interface_mess_inc_fore_color", mess_inc_fore);
            mess_out_back = ConfigParser.Instance.ReadColorValue("interface_mess_out_back_color", mess_out_back);
            mess_out_fore = ConfigParser.Instance.ReadColorValue("interface_mess_out_fore_color", mess_out_fore);
            mess_body_back = ConfigParser.Instance.ReadColorValue("interface_mess_body_back_color", mess_body_back);
            mess_body_fore = ConfigParser.Instance.ReadColorValue("interface_mess_body_fore_color", mess_body_fore);


            // History directions share the live colors; a direction not listed here keeps whatever
            // _backcolor and _forecolor held before.
            switch (message.direction)
            {
                case dalreNorMessageDirection.Incoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case dalreNorMessageDirection.Outgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
                case dalreNorMessageDirection.HistIncoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case dalreNorMessageDirection.HistOutgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
            }
            templ[0].SetColors(this.ForeColor, this.BackColor);
            // The header is the time followed by the sender's display name wrapped in <b> tags;
            // templ must hold at least two entries, index 0 for this header and index 1 for the
            // body.
            templ[0].CalcModule(new object[] { message.msgtime + " <b>" + message.frommsg.DisplayName + "</b>" }, ref coll, ref templ, ref fonts);
            _backcolor = mess_body_back;
            _forecolor = mess_body_fore;
            templ[1].SetColors(this.ForeColor, this.BackColor);
            templ[1].CalcModule(new object[] { message.msgtext }, ref coll, ref templ, ref fonts);
            return coll;
        }

        #endregion Methods 
    }
}

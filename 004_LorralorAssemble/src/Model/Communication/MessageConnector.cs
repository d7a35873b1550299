using Lorralor.Assemble.Model.Common;





namespace Lorralor.Assemble.Model.Communication

{

    /// <summary>

    /// Diese Klasse wird benötigt, um aus Gründen der Abhängigkeit 

    /// des VLCommTypeLib von der Trace DLL die Nachrichten versenden zu können, ohne diese

    /// Bibliothek direkt ansteuern zu müssen.

    /// </summary>

    public class MessageConnector : IMsgMfc

    {

        /// <summary>

        /// Constructor

        /// </summary>

        public MessageConnector()

        {

        }



        /// <summary>

        /// Send trace debug informations

        /// </summary>

        /// <param name="sender">object who send this informations</param>

        /// <param name="strInfo">informations string to trace</param>

        public void SendTraceMessage(object sender, string strInfo)

        {

            // Forwards unchanged, so code holding an IMsgMfc needs no reference to MsgMfc.
            MsgMfc.SendTraceMessage(sender, strInfo);

        }

    }

}

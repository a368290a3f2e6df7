/*
 * Holds the same message and return value fields as QuavatraMiviBexPortCommpnReply, without
 * PSComputerName.
 */
namespace GarsaRel
{
    class QuavatraMiviBexPortCommpnReplyLocal
    {
        public string ResultMessage;
        public uint ReturnValue;
       


    }

}

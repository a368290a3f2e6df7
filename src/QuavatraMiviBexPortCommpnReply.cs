/*
 * Plain data holder: a result message, an unsigned return value and PSComputerName, with no
 * behavior.
 */
namespace GarsaRel
{
    class QuavatraMiviBexPortCommpnReply
    {
        public string ResultMessage;
        public uint ReturnValue;
        public string PSComputerName;



    }

}

/*
 * Carries a message's display type number and identifier string as plain settable values with no
 * checks.
 */
namespace DataAccess
{
    public class IntegrationSystemMessage
    {
        private int _displayTypeId;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        private string _cmspMessageId;

        public int DisplayTypeId
        {
            get => _displayTypeId;
            set => _displayTypeId = value;
        }

        public string CmspMessageId
        {
            get => _cmspMessageId;
            set => _cmspMessageId = value;
        }
    }
}

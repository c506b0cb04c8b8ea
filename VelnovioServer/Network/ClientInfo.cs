/*
 * Holds the identity of one connected client: user name, session id, account id and application
 * domain id, all set through the constructor. The session id and user name have no setters, while
 * the account and domain ids can be reassigned later, for example when the client moves to another
 * domain.
 */
using Velnovio.Math;
using Velnovio.Server.DataStructures;
using Velnovio.Network;

namespace Velnovio.Server.Network
{
    public partial class ClientInfo : IClientInfo
    {
        private string _userName = string.Empty;

        private int _sessionId;
        private int _accountId;
        private short _applicationDomainId;

        public string UserName
        {
            get
            {
                return _userName;
            }
        }

        public int SessionId
        {
            get
            {
                return _sessionId;
            }
        }

        public int AccountId
        {
            get
            {
                return _accountId;
            }
            set
            {
                _accountId = value;
            }
        }

        public short ApplicationDomainId
        {
            get
            {
                return _applicationDomainId;
            }

            set
            {
                _applicationDomainId = value;
            }
        }

        public ClientInfo(string userName, int sessionId, int accountId, short applicationDomainId)
        {
            _userName = userName;
            _sessionId = sessionId;
            _accountId = accountId;
            _applicationDomainId = applicationDomainId;
        }

        /// <summary>
        /// The isUdp flag is ignored here, so both channels share one user name.
        /// </summary>
        public void SetUserName(string userName, bool isUdp)
        {
            _userName = userName;
        }
    }
}

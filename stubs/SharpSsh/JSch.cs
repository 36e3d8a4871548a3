// Replacement of Tamir.SharpSsh, which no package registry serves. It holds only the members
// that Norbenor.CommandClient calls and hands the SSH work on to SSH.NET.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tamir.SharpSsh.java
{
    public class String
    {
        private readonly string _value;

        private String(string value)
        {
            _value = value;
        }

        public static explicit operator String(string value)
        {
            return value == null ? null : new String(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }
}

namespace Tamir.SharpSsh.jsch
{
    public interface UserInfo
    {
        string getPassword();
        string getPassphrase();
        bool promptYesNo(string message);
        bool promptPassphrase(string message);
        bool promptPassword(string message);
        void showMessage(string message);
    }

    public class JSch
    {
        private string _privateKeyFile;

        public void addIdentity(string privateKeyFile)
        {
            _privateKeyFile = privateKeyFile;
        }

        public Session getSession(string user, string host, int port)
        {
            return new Session(user, host, port, _privateKeyFile);
        }
    }

    public class Session
    {
        private readonly string _user;
        private readonly string _host;
        private readonly int _port;
        private readonly string _privateKeyFile;
        private string _password;
        private UserInfo _userInfo;

        internal Session(string user, string host, int port, string privateKeyFile)
        {
            _user = user;
            _host = host;
            _port = port;
            _privateKeyFile = privateKeyFile;
        }

        internal SshClient Client { get; private set; }

        public void setPassword(java.String password)
        {
            _password = password == null ? null : password.ToString();
        }

        public void setUserInfo(UserInfo userInfo)
        {
            _userInfo = userInfo;
        }

        /// <summary>
        /// Logs in with the key file given to addIdentity and the passphrase from the user info,
        /// else with the password. A refused login, or a key that its passphrase can't open,
        /// throws "Auth cancel".
        /// </summary>
        public void connect()
        {
            AuthenticationMethod method;
            try
            {
                method = _privateKeyFile != null
                    ? new PrivateKeyAuthenticationMethod(_user, new PrivateKeyFile(_privateKeyFile, _userInfo == null ? null : _userInfo.getPassphrase()))
                    : new PasswordAuthenticationMethod(_user, _password ?? "");
            }
            catch (Exception e) when (e is SshException || e is CryptographicException || e is AsnContentException)
            {
                throw new Exception("Auth cancel", e);
            }
            var client = new SshClient(new ConnectionInfo(_host, _port, _user, method));
            try
            {
                client.Connect();
            }
            catch (SshAuthenticationException e)
            {
                client.Dispose();
                throw new Exception("Auth cancel", e);
            }
            Client = client;
        }

        public Channel openChannel(java.String type)
        {
            if (type.ToString() != "exec")
                throw new NotSupportedException("Only exec channels are supported: " + type);
            return new ChannelExec(this);
        }

        public void disconnect()
        {
            if (Client == null) return;
            Client.Dispose();
            Client = null;
        }
    }

    public abstract class Channel
    {
        public abstract Stream getInputStream();
        public abstract Stream getOutputStream();
        public abstract void connect();
        public abstract void disconnect();
    }

    public class ChannelExec : Channel
    {
        private readonly Session _session;
        private string _command;
        private SshCommand _sshCommand;
        private Stream _input;

        internal ChannelExec(Session session)
        {
            _session = session;
        }

        public void setCommand(string command)
        {
            _command = command;
        }

        // The streams belong to the running command, so asking for one starts it.
        public override Stream getInputStream()
        {
            connect();
            return _sshCommand.OutputStream;
        }

        public override Stream getOutputStream()
        {
            connect();
            return _input;
        }

        public override void connect()
        {
            if (_sshCommand != null) return;
            _sshCommand = _session.Client.CreateCommand(_command);
            _sshCommand.BeginExecute();
            _input = _sshCommand.CreateInputStream();
        }

        public override void disconnect()
        {
            if (_sshCommand == null) return;
            _input.Dispose();
            _sshCommand.Dispose();
            _sshCommand = null;
        }
    }
}

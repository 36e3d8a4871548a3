// Replacement of Tamir.SharpSsh, which no package registry serves. It holds only the members
// that Norbenor.CommandClient calls and hands the SSH work on to SSH.NET.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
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
        private string _knownHostsFile;

        public void addIdentity(string privateKeyFile)
        {
            _privateKeyFile = privateKeyFile;
        }

        public void setKnownHosts(string knownHostsFile)
        {
            _knownHostsFile = knownHostsFile;
        }

        public Session getSession(string user, string host, int port)
        {
            return new Session(user, host, port, _privateKeyFile, _knownHostsFile);
        }
    }

    public class Session
    {
        private readonly string _user;
        private readonly string _host;
        private readonly int _port;
        private readonly string _privateKeyFile;
        private readonly string _knownHostsFile;
        private string _password;
        private UserInfo _userInfo;

        internal Session(string user, string host, int port, string privateKeyFile, string knownHostsFile)
        {
            _user = user;
            _host = host;
            _port = port;
            _privateKeyFile = privateKeyFile;
            _knownHostsFile = knownHostsFile;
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
        /// throws "Auth cancel". A host key that the known hosts file doesn't hold for this host is
        /// trusted only when the user info says yes to it.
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
            client.HostKeyReceived += (sender, e) => e.CanTrust = IsKnownHost(Convert.ToBase64String(e.HostKey))
                || (_userInfo != null && _userInfo.promptYesNo("The host key of " + _host + " is not known: " + e.HostKeyName + " SHA256:" + e.FingerPrintSHA256 + ". Connect anyway?"));
            try
            {
                client.Connect();
            }
            catch (SshAuthenticationException e)
            {
                client.Dispose();
                // JSch signals a refused login with a JSchException whose message is "Auth fail";
                // this stub throws a plain Exception with "Auth cancel" for that case too.
                throw new Exception("Auth cancel", e);
            }
            Client = client;
        }

        /// <summary>
        /// Whether a line of the known hosts file (OpenSSH's format, host names plain or hashed)
        /// holds this key for this host, written as [host]:port for a port other than 22.
        /// </summary>
        private bool IsKnownHost(string key)
        {
            if (_knownHostsFile == null || !File.Exists(_knownHostsFile)) return false;
            var host = _port == 22 ? _host : "[" + _host + "]:" + _port;
            return File.ReadLines(_knownHostsFile)
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Any(fields => fields.Length >= 3 && fields[2] == key && fields[0].Split(',').Any(name => IsHostName(name, host)));
        }

        private static bool IsHostName(string name, string host)
        {
            var hashed = name.Split('|');
            if (!name.StartsWith("|1|") || hashed.Length != 4) return name == host;
            using (var hmac = new HMACSHA1(Convert.FromBase64String(hashed[2])))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(host))) == hashed[3];
        }

        public Channel openChannel(java.String type)
        {
            // JSch also opens other channel types such as shell and sftp; this stub creates only
            // exec channels and throws NotSupportedException for any other type.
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
            // In JSch, getInputStream only returns the stream, and the command runs once connect
            // is called; in this stub, the first call to either stream method already executes the
            // command.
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

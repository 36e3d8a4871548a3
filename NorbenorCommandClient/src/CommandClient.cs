/*
 * Runs commands on a remote host through an SSH exec channel that starts "ascmd", and turns its
 * binary replies into objects. connect opens the session, starts the channel and parses the first
 * reply as host information; only after that do the exec* methods work, and disconnect closes
 * everything. Each command goes out as one UTF-8 line of double-quoted words. readMsg reads one
 * reply: a type byte, a big-endian 4-byte length, then a body of records, each a type byte, a
 * 4-byte length and a value. It picks a CmdReply subclass by the type, and an error reply is
 * thrown as a CommandClientException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace Norbenor.CommandClient{

	/// <summary>
	/// Answers the SSH library's prompts without a user: yes/no prompts are refused, and password
	/// or passphrase prompts are accepted so the library reads the stored value through getPassword
	/// or getPassphrase.
	/// </summary>
	public class CommandUserInfo : UserInfo{

		private String passwd;
    		private String passphrase;

		public void setPasswd(String passwd){
			this.passwd=passwd;
    		}

		public void setPassphrase(String passphrase){
			this.passphrase=passphrase;
		}

		//Refuses a host key that the known hosts file doesn't hold, or that has changed
		public bool promptYesNo(String str){
			return false;
		}

		public String getPassword(){	return passwd;	}

		public String getPassphrase(){	return passphrase;	}

		/// <summary>
		/// Returning true makes the library go on to getPassphrase; for key login connect stores
		/// the caller's passphrase there, or "" when it is null.
		/// </summary>
		public bool promptPassphrase(String message){
			return true;
		}

		public bool promptPassword(String message){
			return true;
		}

		public void showMessage(String message){
		}
	}

	/// <summary>
	/// Carries an error number with the message: -1 when none is given, and 0 (the field default)
	/// through the constructor that wraps an inner exception, since that one never sets it.
	/// </summary>
	public class CommandClientException : Exception {

		internal CommandClientException(): this("Generic error", -1){}

		internal CommandClientException(String _message) : this(_message, -1) {}

		internal CommandClientException(String _message, int e) : base(_message){
			customMessageString = _message;
			errno = e;
		}

		internal CommandClientException(String _message, Exception e) : base(_message, e) { customMessageString = _message; }

		public String getCommandClientErrorMessage(){	return customMessageString;	}

		public int getCommandClientErroNo() { return errno;	}

		private string customMessageString;

		private int errno;
	}


	/// <summary>
	/// exec wraps in this type every failure during a command that isn't already a
	/// CommandClientException, such as stream errors or a bad reply body.
	/// </summary>
	public class CommandClientInternalException : Exception {

		internal CommandClientInternalException() {}

		internal CommandClientInternalException(String _message) : base(_message) {} 

		internal CommandClientInternalException(String _message, Exception e) : base(_message, e) {}
	}

	/// <summary>
	/// Each subclass fills itself from the body of one reply, read through the shared ByteBuffer
	/// until its end.
	/// </summary>
	abstract public class CmdReply{
		abstract internal void processMsgBuffer(ByteBuffer buf);
		abstract public override string ToString();
	}

	/// <summary>
	/// Holds the host description sent as the first reply after connecting, or asked for again by
	/// execInfo.
	/// </summary>
	public class CmdReplyInfo : CmdReply {

		private const byte InfoPlatform = 1;
		private const byte InfoVersion = 2;
		private const byte InfoLang = 3;
		private const byte InfoTerritory = 4;
		private const byte InfoCodeset = 5;
		private const byte InfoLCCtype = 6;
		private const byte InfoLCNumeric = 7;
		private const byte InfoLCTime = 8;
		private const byte InfoLCAll = 9;
		private const byte InfoDev = 10;

		private String platform = "";
		private String version = "";
		private String lang = "";
		private String territory = "";
		private String codeset = "";
		private String LCCtype = "";
		private String LCNumeric = "";
		private String LCTime = "";
		private String LCAll = "";

		private List<String> DriveList = new List<String> (); 

		/// <summary>
		/// Every record value here is read as a string of the record's length. The loop stays in
		/// step only while each record's type is one of the listed constants, because an unlisted
		/// type leaves its value bytes unread.
		/// </summary>
		internal override void processMsgBuffer(ByteBuffer buf){

			while(!buf.eof()){

				byte type = buf.getByte();

				int length = buf.getInt32();
				 
				String s = buf.getString(length);

				switch(type){
					case InfoPlatform:
						platform = s;
					break;

					case InfoVersion:
						version = s;
					break;

					case InfoLang:
						lang = s;
					break;

					case InfoTerritory:
						territory = s;
					break;

					case InfoCodeset:
						codeset = s;
					break;

					case InfoLCCtype:
						LCCtype = s;
					break;

					case InfoLCNumeric:
						LCNumeric= s;
					break;

					case InfoLCTime:
						LCTime = s;
					break;

					case InfoLCAll:
						LCAll = s;
					break;

					// This record may repeat; each one adds an entry to DriveList, while the other
					// types overwrite their field.
					case InfoDev:
						DriveList.Add(s);
					break;
				}
			}
		}

		public String getPlatform(){	return platform;	}

		public String getVersion(){	return version;	}

		public String getLang(){	return lang;	}

		public String getTerritory(){	return territory;	}

		public String getCodeset(){	return codeset;	}

		public List<String> getDriveList(){	return DriveList;	}

		/// <summary>
		/// Empty fields show as "Unknown", and drives are joined with a trailing ";", so two drives
		/// "C:" and "D:" give "Drives:C:;D:;".
		/// </summary>
		public override String ToString() {
			String s = "";
			s += "Platform:" + (getPlatform ().Length > 0 ? getPlatform () : "Unknown") + " | ";
			s += "Version:" + (getVersion ().Length > 0 ? getVersion () : "Unknown") + " | ";
			s += "Language:" + (getLang ().Length > 0 ? getLang () : "Unknown") + " | ";
			s += "Territory:" + (getTerritory ().Length > 0 ? getTerritory () : "Unknown") + " | ";
			s += "Codeset:" + (getCodeset ().Length > 0 ? getCodeset () : "Unknown") + " | ";

			String drive_str = "";

			foreach (String drive in DriveList) {

				drive_str += drive + ";";
			}

			s += "Drives:" + (drive_str.Length > 0 ? drive_str : "None");

			return s;
		}
	}

	/// <summary>
	/// Describes one remote directory entry, built from a nested record inside a file-list reply;
	/// cmduser is the login name, compared with the owner name to set canRead and canWrite.
	/// </summary>
	public class File {		

		private const byte FileName = 1;
		private const byte FileSize = 2;
		private const byte FileMode = 3;
		private const byte FileSMode = 4;
		private const byte FileUid = 5;
		private const byte FileSUid = 6;
		private const byte FileGid = 7;
		private const byte FileSGid = 8;
		private const byte FileCTime = 9;
		private const byte FileSCTime = 10;
		private const byte FileMTime = 11;
		private const byte FileSMTime = 12;
		private const byte FileATime = 13;
		private const byte FileSATime = 14;
		private const byte FileSymlink = 15;
		private const byte FileError = 16;
		private const byte FileErrstr = 17;


		private String sName;
		private long iSize;
		private int iMode;
		private String sMode;
		private int iUid;
		private String sUid;
		private int iGid;
		private String sGid;
		private long iCTime;
		private String sCTime;
		private long iMTime;
		private String sMTime;
		private long iATime;
		private String sATime;
		private String sSymlink;
		private int iError;
		private String sErrstr;
		private bool directory = false;
		private bool specialFile = false;
		private bool symbolicLink = false;
		/// <summary>
		/// Both stay true unless parsePermissions finds that the logged-in user owns the entry and
		/// the owner bits are clear.
		/// </summary>
		bool canRead = true; 
		bool canWrite = true;
		private String cmduser;

		internal File(String user){

			cmduser=user;
		}

		public String getName(){	return sName;	}

		public long getSize(){	return iSize;	}

		public String getMode(){	return sMode;	}

		public int getUidInt(){	return iUid;	}

		public String getUid(){	return sUid;	}

		public int getGidInt(){	return iGid;	}

		public String getGid(){	return sGid;	}

		public long getCTimeInt(){	return iCTime;	}

		public String getCTime(){	return sCTime;	}

		public long getMTimeInt(){	return iMTime;	}

		public String getMTime(){	return sMTime;	}

		public long getATimeInt(){	return iATime;	}

		public String getATime(){	return sATime;	}

		public String getSymlink(){	return sSymlink;	}

		public int getErrno(){	return iError;	}

		public String getErrstr(){	return sErrstr;	}

		public bool isDirectory(){	return directory;	}

		public bool isSpecialFile(){	return specialFile;	}

		public bool isSymbolicLink(){	return symbolicLink;	}

		public bool isCanRead(){	return canRead;	}

		public bool isCanWrite(){	return canWrite;	}

		/// <summary>
		/// Numeric records are read with a fixed width of 4 or 8 bytes and their length field is
		/// ignored, so they stay in step only when that length matches. The caller sets the buffer
		/// limit to the end of this entry, and permissions are worked out once all records are in.
		/// </summary>
		internal void processFileMsg(ByteBuffer buf){

			while(!buf.eof()){

				byte type = buf.getByte();

				int length = buf.getInt32();

				switch(type){
					case FileName:
						sName = buf.getString(length);
					break;

					case FileSize:
						iSize = buf.getInt64();
					break;

					case FileMode:
						iMode = buf.getInt32();
					break;

					case FileSMode:
						sMode = buf.getString(length);
					break;

					case FileUid:
						iUid = buf.getInt32();
					break;

					case FileSUid:
						sUid = buf.getString(length);
					break;

					case FileGid:
						iGid = buf.getInt32();
					break;

					case FileSGid:
						sGid = buf.getString(length);
					break;

					case FileCTime:
						iCTime = buf.getInt64();
					break;

					case FileSCTime:
						sCTime = buf.getString(length);
					break;

					case FileMTime:
						iMTime = buf.getInt64();
					break;

					case FileSMTime:
						sMTime = buf.getString(length);
					break;

					case FileATime:
						iATime = buf.getInt64();
					break;

					case FileSATime:
						sATime = buf.getString(length);
					break;

					case FileSymlink:
						sSymlink = buf.getString(length);
					break;

					case FileError:
						iError = buf.getInt32();
					break;

					case FileErrstr:
						sErrstr = buf.getString(length);
					break;
				}
			}
			parsePermissions ();
		}

		private void parsePermissions(){

			// Only a ten-character mode string such as "drwxr-xr-x" is examined; any other leaves
			// the type flags false and the access flags true.
			if (sMode != null && sMode.Length == 10) {
			
				directory=false;
				specialFile=false;
				symbolicLink=false;
			
				if(sMode.Substring(0,1).Equals("l")){
					symbolicLink=true;
				}
				else if(sMode.Substring(0,1).Equals("d")){
					directory=true;
				}
				else if(sMode.Substring(0,1).Equals("c")||sMode.Substring(0,1).Equals("b")){
					specialFile=true;
				}	
				// Owner access is judged only when the owner name equals the login name. For
				// example "-r--r--r--" gives canRead true and canWrite false, while for another
				// user's entry both stay true.
				if(cmduser.Equals(getUid())){
				
					canRead=true;
					canWrite=true;
					
					// A directory without the owner execute bit, like "drw-------", counts as
					// neither readable nor writable.
					if(isDirectory()&&sMode.Substring(3,1).Equals("-")){
						canRead=false;
						canWrite=false;
					}
							
					if(sMode.Substring(1,1).Equals("-")){
						canRead=false;
					}
				
					if(sMode.Substring(2,1).Equals("-")){
						canWrite=false;
					}
				}				
			}
		}

		public override String ToString() {

			String s = "";
			s += getMode () + "\t" + getUid () + "\t" + getMTime () + "\t" + getName ();
			return s;
		}
	}

	/// <summary>
	/// Parses a file-list reply into File entries. readMsg hands it a buffer positioned at 0, so
	/// the reply's own header is read as the first record.
	/// </summary>
	public class CmdReplyFile : CmdReply {

		private const byte CmdRpyFile = 1;
		private const byte CmdRpyDir = 2;

		private List<File> FileList = new List<File> ();
		private String cmduser;

		internal CmdReplyFile(String user){

			cmduser=user;
		}

		/// <summary>
		/// Type 1 marks one file record, whose value is parsed as a File. Type 2 marks a directory
		/// listing, whose value is itself a run of file records. Example: a single-file reply of
		/// body length 40 gives a 45-byte buffer; reading from 0 yields type 1 and length 40, and
		/// the limit becomes 5 + 40 = 45.
		/// </summary>
		internal override void processMsgBuffer(ByteBuffer buf){

			while(!buf.eof()){

				byte type = buf.getByte();

				int length = buf.getInt32();

				switch(type){
					case CmdRpyFile:
						File f = new File(cmduser);
						// The limit stops File.processFileMsg at the end of this entry, so it
						// won't read the next entry's records; resetLimit then restores the whole
						// buffer.
						buf.setLimit(buf.getPosition()+length);
						f.processFileMsg(buf);
						buf.resetLimit();
						FileList.Add(f);
					break;

					case CmdRpyDir:
						// The recursion reads the contained file records until the end of the
						// buffer, after which this loop also sees eof and stops.
						processMsgBuffer(buf);
					break;
				}
			}
		}

		public int getFileCount(){ return FileList.Count; }

		public List<File> getFileList(){ return FileList; }

		public override String ToString() {

			String s = "";
			s += "File Count: " + getFileCount () + "\n";

			foreach (File f in FileList) {

				s+=f.ToString()+"\n";
			}

			return s;
		}
	}

	public class CmdReplyMd5sum : CmdReply {

		private const byte Md5sum = 1;

		private String md5sum;

		/// <summary>
		/// Keeps the value of the last record of type 1; other record types are not read.
		/// </summary>
		internal override void processMsgBuffer(ByteBuffer buf){

			while(!buf.eof()){

				byte type = buf.getByte();

				int length = buf.getInt32();

				switch(type){
					case Md5sum:
						md5sum = buf.getString(length);
					break;
				}
			}

		}

		public String getMd5sum(){return md5sum;}

		public override String ToString(){ return null; }
	}

	public class CmdReplySize : CmdReply {

		private const byte Size = 1;
		private const byte FileCount = 2;
		private const byte DirCount = 3;
		private const byte FailedFileCount = 4;
		private const byte FailedDirCount = 5;

		private long size = 0;
		private int fcount = 0;
		private int dcount = 0;
		private int failedfcount = 0;
		private int faileddcount = 0;

		/// <summary>
		/// Fields that no record sets stay at 0.
		/// </summary>
		internal override void processMsgBuffer(ByteBuffer buf){

			while(!buf.eof()){

				byte type = buf.getByte();

				int length = buf.getInt32();

				switch(type){
					case Size:
						size = buf.getInt64();
					break;

					case FileCount:
						fcount = buf.getInt32();
					break;

					case DirCount:
						dcount = buf.getInt32();
					break;

					case FailedFileCount:
						failedfcount = buf.getInt32();
					break;

					case FailedDirCount:
						faileddcount = buf.getInt32();
					break;
				}
			}	
		}

		public long getSize(){	return size;	}

		public int getFileCount(){	return fcount;	}

		public int getDirCount(){	return dcount;	}

		public int getFailedFileCount(){	return failedfcount;	}

		public int getFailedDirCount(){	return faileddcount;	}

		public override String ToString(){
			String s = "";
			s += "Size: " + getSize () + " bytes | ";
			s += "File Count: " + getFileCount () + " | ";
			s += "Directory Count: " + getDirCount () + " | ";
			s += "Failed File Count: " + getFailedFileCount () + " | ";
			s += "Failed Directory Count: " + getFailedDirCount ();
			return s;
		}
	}

	/// <summary>
	/// Reads big-endian numbers and length-prefixed strings from a byte array, tracking a position
	/// and a limit past which eof() is true.
	/// </summary>
	class ByteBuffer{
		
		public ByteBuffer(Byte[] src_buf,int position) {
			
			buf = src_buf;
			buf_pos = position;
			limit = buf.Length;
		}

		public ByteBuffer(Byte[] src_buf):this(src_buf, 0) {}

		/// <summary>
		/// Lets a nested parser stop at the end of one record; callers must call resetLimit
		/// afterwards.
		/// </summary>
		public void setLimit(int l) {
			
			limit = l;
		}

		public void resetLimit() {
			
			limit = buf.Length;
		}

		public Byte[] getByteStream() {
			
			return buf;
		}

		/// <summary>
		/// The length counts one trailing byte that is not decoded: length 6 decodes 5 bytes and
		/// moves the position on by 6. A length of 0 asks UTF8Encoding.GetString for -1 bytes,
		/// which it rejects with an ArgumentOutOfRangeException.
		/// </summary>
		public String getString(int length) {

			if(eof()){
				throw new Exception("Internal Buffer overflow");
			}

			String s;

			System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding(); 

			s = enc.GetString (buf, buf_pos, length - 1);

			getByte();

			buf_pos+=length-1;

			return s;
		}

		public int getPosition() {
			return buf_pos;
		}

		/// <summary>
		/// The bytes are in network order and are turned to host order. Only the first byte is
		/// checked against the limit; reading past the array end makes BitConverter throw.
		/// </summary>
		public int getInt32(){

			if(eof()){
				throw new Exception("Internal Buffer overflow");
			}

			int result = IPAddress.NetworkToHostOrder (BitConverter.ToInt32 (buf, buf_pos));
			buf_pos += 4;

			return result;
		}

		public long getInt64() {
			
			if(eof()){
				throw new Exception("Internal Buffer overflow");
			}

			long result = IPAddress.NetworkToHostOrder (BitConverter.ToInt64 (buf, buf_pos));
			buf_pos += 8;

			return result;
		}

		public void setPosition(int pos) {
			
			buf_pos = pos;
		}

		public Byte getByte() {
			
			if(eof()){
				throw new Exception("Internal Buffer overflow");
			}

			return buf[buf_pos++];
		}

		public int getLength() {
			return buf.Length;
		}

		/// <summary>
		/// True once the position reaches the limit, which is the array length unless setLimit
		/// lowered it.
		/// </summary>
		public bool eof() {

			if (buf_pos < limit) {

				return false;
			}
			return true;
		}

		private Byte[] buf;
		private int buf_pos;
		private int limit;
	}

	/// <summary>
	/// Keeps one SSH session and exec channel and allows one command at a time; cmduser is passed
	/// to the file entries for their permission checks.
	/// </summary>
	public class CommandClient{

		public CmdReplyInfo connect(String host, String user, String passwd, int port) {

			return this.connect(host, user, passwd, null, null, port);
		}

		public CmdReplyInfo connect(String host, String user, String passphrase, String privkeyfile, int port) {
			
			return this.connect(host, user, null, passphrase, privkeyfile, port);
		}

		/// <summary>
		/// Synchronized locks on the instance, so two connect calls, or a connect and a disconnect,
		/// cannot run at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private CmdReplyInfo connect(String host, String user, String passwd, String passphrase, String privkeyfile, int port) {

			CmdReplyInfo reply = null;

			cmduser = user;

			if (!connected) {

				try {

					jsch = new JSch ();

					// Host keys are checked against the user's ~/.ssh/known_hosts; as
					// CommandUserInfo refuses every prompt, a host missing from that file fails to
					// connect.
					jsch.setKnownHosts (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts"));

					// An empty key path adds no identity, yet takes the key branch below because
					// it isn't null, so no password is set either.
					if (privkeyfile != null && privkeyfile.Length > 0) {

						jsch.addIdentity (privkeyfile); 
					}

					session = jsch.getSession (user, host, port);

					CommandUserInfo ui = new CommandUserInfo ();

					// A null key path picks password login; any other value picks key login with
					// the passphrase given through CommandUserInfo.
					if (privkeyfile == null) {
						//Using Password Authentication
						session.setPassword ((Tamir.SharpSsh.java.String)passwd);

					} else {
						//Using Public Key Authentication
						if (passphrase != null) {

							ui.setPassphrase (passphrase);

						} else {

							ui.setPassphrase ("");
						}
					}

					session.setUserInfo (ui);

					session.connect ();

					// The remote side runs "ascmd"; its output and input become instream and
					// outstream, which are taken before channel.connect().
					channel = session.openChannel ((Tamir.SharpSsh.java.String)"exec");

					((ChannelExec)channel).setCommand ("ascmd");

					instream = channel.getInputStream ();

					outstream = channel.getOutputStream ();

					channel.connect ();

					this.connected = true;

					// The first reply must be host information. If the host sends anything else,
					// the cast throws and the catch below reports it as a failure to connect.
					reply = (CmdReplyInfo)readMsg ();

				} catch (Exception e) {

					//Nothing stays open after a failed connect, so connect can be called again
					this.connected = false;
					if (session != null) {
						session.disconnect ();
					}

					String why;

					// Only a message holding "Auth cancel" is reported as an authentication
					// failure; every other error, including an error reply from the host, becomes
					// "Unable to connect". The original exception is kept as the inner one.
					if (e.Message.Contains ("Auth cancel")) {

						why = "Authentication failed";
					} else {

						why = "Unable to connect to the remote host";
					}

					throw new CommandClientException ("SSH Error: " + why, e);
				} 
			} else {
				throw new CommandClientException ("Command client is already connected");
			}

			return reply;
		}

		/// <summary>
		/// Reads one whole reply into a buffer holding the 5-byte header and then the body, and
		/// dispatches on the type byte; it blocks until all bytes arrive.
		/// </summary>
		private CmdReply readMsg() {

			byte[] len_buf = new byte[4];

			//Read the message type
			byte type = (byte)instream.ReadByte();

			CmdReply msg = null;

			instream.ReadExactly (len_buf, 0, 4);

			int length = IPAddress.NetworkToHostOrder (BitConverter.ToInt32 (len_buf, 0));
			
			//Create byte array according to reported message length plus the header (4 length bytes plus the message type byte) 
			byte[] msg_buf = new byte[length+cmd_header_len];

			//Prepend the message type to the byte array
			msg_buf.SetValue(type,0);

			//Copy the message length into the byte array after the type 
			len_buf.CopyTo(msg_buf, 1);

			int bytes_read = 0;

			while (length>bytes_read) {

				//Throws EndOfStreamException when the stream ends before the whole message
				bytes_read += instream.ReadAtLeast (msg_buf.AsSpan (cmd_header_len+bytes_read, length-bytes_read), 1);
			}

			// Position 5 skips the header, so the other parsers start at the first record of the
			// body.
			ByteBuffer bbuf = new ByteBuffer (msg_buf,cmd_header_len);

			switch (type) {

			// The file parser starts at 0 because the header has the same layout as a record: its
			// type (1 file, 2 directory) and its length say how to read the body.
			case CmdRpyFile:
				case CmdRpyDir:
					msg = new CmdReplyFile(cmduser);
					//set internal buffer position to zero so the read is correct!!!
					bbuf.setPosition(0);
					msg.processMsgBuffer (bbuf);
				break;
			
				case CmdRpySize:
					msg = new CmdReplySize ();
					msg.processMsgBuffer (bbuf);
				break;

				// An error reply never returns: its records become a CommandClientException that
				// callers see unchanged.
				case CmdRpyError:

					throw parseErrorMsg (bbuf);

				case CmdRpyInfo:
					msg = new CmdReplyInfo ();
					msg.processMsgBuffer (bbuf);
				break;

				case CmdRpyDf:
					msg = new CmdReplyMounts ();
					msg.processMsgBuffer (bbuf);
				break;

				case CmdRpyMd5:
					msg = new CmdReplyMd5sum ();
					msg.processMsgBuffer (bbuf);
				break;
			}

			// A Success, Exit or unknown type returns null; execCp, execMv, execRm and execMkdir
			// ignore the value.
			return msg;
		}

		/// <summary>
		/// Record 1 holds the error number and record 2 the message; a missing record leaves 0 or
		/// null.
		/// </summary>
		private CommandClientException parseErrorMsg (ByteBuffer buf) {

			int errno = 0; 
			String errstr = null;

			while (!buf.eof()){

				byte type =  buf.getByte ();

				int length = buf.getInt32 ();

				switch (type) {

				case 1: //Error Code

					errno = buf.getInt32 ();
				
					break;

				case 2: //Error String

					errstr = buf.getString (length);
				
					break;
				}
			}

			return new CommandClientException (errstr, errno);
		}

		/// <summary>
		/// exec wraps each argument in double quotes and ends the command with a newline, so a
		/// quote or a line break in a path would change how the line is split; null passes this
		/// check.
		/// </summary>
		private static void checkArg(String arg) {

			if (arg != null && arg.IndexOfAny (new char[] { '"', '\r', '\n' }) >= 0) {

				throw new CommandClientException ("Invalid character in command argument");
			}
		}

		public CmdReplyFile execLs(String path) {
			
			checkArg (path);
			return (CmdReplyFile)exec ("as_ls", path);
		}

		public CmdReplySize execDu(String path) {

			checkArg (path);
			return (CmdReplySize)exec ("as_du", path);
		}

		public CmdReplyInfo execInfo() {

			// An empty argument string sends the command name alone, as "as_info" followed by a
			// newline.
			return (CmdReplyInfo)exec ("as_info", "");
		}

		public String execMd5sum(String path) {

			checkArg (path);
			CmdReplyMd5sum md5 = (CmdReplyMd5sum)exec ("as_md5sum", path);
			return md5.getMd5sum();
		}

		public CmdReplyMounts execDf() {
			return (CmdReplyMounts)exec ("as_df", "");
		}

		public void execCp(String src, String dest) {

			checkArg (src);
			checkArg (dest);
			// The joiner closes the first quote and opens the second, so src "a" and dest "b" are
			// sent as "as_cp" "a" "b".
			exec ("as_cp", src+"\" \""+dest);
		}

		public void execMv(String src, String dest) {

			checkArg (src);
			checkArg (dest);
			exec ("as_mv", src+"\" \""+dest);
		}

		public void execRm(String path) {

			checkArg (path);
			exec ("as_rm", path);
		}

		public void execMkdir(String path) {

			checkArg (path);
			exec ("as_mkdir", path);
		}

		/// <summary>
		/// Sends one command line and returns the parsed reply. A call made while another command
		/// is running fails at once instead of waiting.
		/// </summary>
		private CmdReply exec(String cmd, String args) {

			bool busy = false;

			if (connected) {

				//Using a Mutex to ensure that no two commands are send at the same time
				cmd_mutex.WaitOne ();

				// The busy flag is tested and set under the mutex, but the mutex is released
				// before any I/O, so it only guards the flag.
				if (!isBusy ()) {

					setBusy ();

				} else {

					busy = true;
				}

				cmd_mutex.ReleaseMutex ();

				if (busy) {
					throw new CommandClientException ("The client is busy executing another command. Try again later");
				}

				CmdReply reply = null;

				// For cmd "as_ls" and args "/tmp" the line becomes "as_ls" "/tmp" plus a newline.
				cmd = "\"" + cmd + "\"";

				if( args.CompareTo("") != 0 ){

					args = " \"" + args + "\"";
				}

				String command = cmd+args+"\n";
				
				try {

					System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding(); 

					Byte[] buffer = enc.GetBytes (command);

					outstream.Write (buffer, 0, buffer.Length);

					reply = readMsg ();

				} catch (Exception e) {

					// Host error replies keep their type and errno; every other failure is wrapped
					// as an internal error with the original as inner exception.
					if (e is CommandClientException) {

						throw e;

					}else {
						
						throw new CommandClientInternalException ("Internal Error: "+e.Message,e);
					}

				} finally {

					// The flag is cleared on success and on failure, so the next command can run
					// even after an exception.
					cmd_mutex.WaitOne ();

					setFree ();

					cmd_mutex.ReleaseMutex ();
				}

				return reply;

			} else {
				
				throw new CommandClientException ("Cannot execute a command. Command Client not connected.");
			}
		}

		/// <summary>
		/// Closes the streams, then the channel, then the session; a second call does nothing
		/// because connected is already false.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void disconnect() {

			if (connected) {

				instream.Close();
				outstream.Close();
				channel.disconnect();
				session.disconnect();
				channel = null;
				session = null;
				connected=false;
			}
		}

		public CommandClient() {

			cmd_mutex = new Mutex ();
			cc_busy = false;
			connected=false;
		}

		/// <summary>
		/// When the object is garbage collected, an open connection is closed through disconnect.
		/// </summary>
		~CommandClient() {

			disconnect();
		}

		bool isBusy(){return cc_busy;}
		void setBusy(){cc_busy=true;}
		void setFree(){cc_busy=false;}

		private Mutex cmd_mutex;
		bool cc_busy;

		bool connected;
		String cmduser;

		Stream instream;
		Stream outstream;
		JSch jsch;
		Channel channel;
		Session session;

		/// <summary>
		/// Reply type bytes as read by readMsg.
		/// </summary>
		private const byte CmdRpyFile = 1;
		private const byte CmdRpyDir = 2;
		private const byte CmdRpySize = 3;
		private const byte CmdRpyError = 4;
		private const byte CmdRpyInfo = 5;
		private const byte CmdRpySuccess = 6;
		private const byte CmdRpyExit = 7;
		private const byte CmdRpyDf = 8;
		private const byte CmdRpyMd5 = 9;

		/// <summary>
		/// One type byte plus the four length bytes that come before each reply body.
		/// </summary>
		private const int cmd_header_len = 5;
	}


    /// <summary>
    /// Fields start empty or zero, so CmdReplyMounts.ToString can read Length even when a record is
    /// missing.
    /// </summary>
    public class MountPoint {

        public String fs,                         /* Device/filesystem name     */
    	mountPoint,                 /* Mount point                */
    	fstype;                     /* Filesystem type            */
        public long   total,                      /* Total space (bytes)        */
    	used,                       /* Used space (bytes)         */
    	free,                       /* Available space (bytes)    */
    	fileCount;                  /* Number of files            */
        public int    errNum;                     /* Errno                      */
        public String errStr;                     /* Error Message              */

    	internal MountPoint(){

            fs = "";
            mountPoint = "";
            fstype = "";
            total= 0;
            used = 0;
            free = 0;
            fileCount = 0;
            errNum = 0;
            errStr = "";
    	}
    };

    public class CmdReplyMounts : CmdReply {

        private const byte Fs = 1;
        private const byte MntPoint = 2;
        private const byte FsType = 3;
        private const byte Total = 4;
        private const byte Used = 5;
        private const byte Free = 6;
        private const byte FileCount = 7;
        private const byte Errno = 8;
        private const byte Errstr = 9;

        private List<MountPoint> mount_list = new List<MountPoint>();

        /// <summary>
        /// A run of flat records where each Fs record starts a new mount point and the following
        /// records fill it. The first record must be Fs, since any other type is stored through m
        /// while it is still null.
        /// </summary>
        internal override void processMsgBuffer(ByteBuffer buf){

            byte type;
            int length;

            MountPoint m = null;

            while (!buf.eof()){

                type = buf.getByte();
                length = buf.getInt32();

                switch (type){
                    // The previous mount point is complete once the next Fs record arrives, so it
                    // is added to the list only then.
                    case Fs:
                        if(m != null){
                            mount_list.Add(m);
                        }
                        m = new MountPoint();
                        m.fs = buf.getString(length);
                    break;

                    case MntPoint:
                        m.mountPoint = buf.getString(length);
                    break;

                    case FsType:
                        m.fstype = buf.getString(length);
                    break;

                    case Total:
                        m.total = buf.getInt64();
                    break;

                    case Used:
                        m.used = buf.getInt64();
                    break;

                    case Free:
                        m.free = buf.getInt64();
                    break;

                    case FileCount:
                        m.fileCount = buf.getInt64();
                    break;

                    case Errno:
                        m.errNum = buf.getInt32();
                    break;

                    case Errstr:
                        m.errStr = buf.getString(length);
                    break;
                }
            }
            //Add last mount point to mount_list
            if(m != null){
                mount_list.Add(m);
            }
        }

        public List<MountPoint> getMounts() {

            return mount_list;
        }

        public int getMountCount() {

            return mount_list.Count;
        }

        public override String ToString() {

            String s = "";

            foreach(MountPoint m in mount_list){

                s += "MountPoint:" + (m.mountPoint.Length > 0 ? m.mountPoint : "Unknown") + " | ";
                s += "FSType:"     + (m.fstype.Length > 0 ?     m.fstype : "Unknown") + " | ";
                // Bytes are shown as whole kilobytes by integer division: 1536000 bytes gives
                // "1500 KB", and anything under 1024 gives 0.
                s += "Size:"       + m.total/1024 + " KB | ";
                s += "Used:"       + m.used/1024 + " KB \n";
            }

            return s;
        }
    }
}

/*
 * Exception for rejected credentials, passing its message and error code unchanged to
 * NorbenorException.
 */
namespace Galtetec.NorbenorLibrary
{
	public class InvalidCredentialsNorbenorException : NorbenorException
	{
		/// <summary>
		/// Internal, so only code in this assembly can create it.
		/// </summary>
		internal InvalidCredentialsNorbenorException(string message, int errorCode)
					: base(message, errorCode)
		{
		}
	}
}

/*
 * Holds shared error text for requests that require a login.
 */
namespace Velnovio.Server
{
	public class ErrorMessageConstants
	{
		public const string MustBeLoggedIn = "The client cannot make this request because it is not logged in.";
	}
}

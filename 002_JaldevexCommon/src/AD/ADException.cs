/*
 * Wraps an exception thrown while resetting a password and derives its Message and
 * PasswordExceptionType from the inner exception. The values are copied from a nested ADException,
 * or taken from the innermost message of a TargetInvocationException, or parsed from an "HRESULT:"
 * suffix. In the parsed case the code is compared with two known error codes. The inner exception
 * must not be null, because Init reads its Message.
 */
using System;
using System.Reflection;

namespace Jaldevex.Common.AD
{
	/// <summary>
	/// Defines the main types of password exceptions that can occur when resetting a password.
	/// </summary>
	public class ADException : System.Exception
	{
		/// <summary>
		/// Replaces the empty base message; Message returns this field.
		/// </summary>
		string _message;
		/// <summary>
		/// Set only when a known code or a nested ADException is found; otherwise it keeps the
		/// enum's default value.
		/// </summary>
		EPasswordExceptionType _type;

        private const string ErrorCode_IncorrectPassword = "0x80070056";
        private const string ErrorCode_PasswordPolicy = "0x800708C5";



		/// <summary>
		/// Constructor of an exception
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public ADException(Exception innerException)
			: base("", innerException)
		{
			_message = "";

			// Init runs after the base constructor, so InnerException is already available to it.
			Init();
		}

		/// <summary>
		/// Initialize exception
		/// </summary>
		private void Init()
		{
            // Nesting an ADException keeps its already parsed type and message rather than parsing
            // the wrapper's text again.
            if (this.InnerException is ADException)
            {
                ADException exInner = (ADException)this.InnerException;
                _type = exInner._type;
                _message = exInner._message;
            }
            else if (this.InnerException is TargetInvocationException &&
                this.InnerException.InnerException != null)
            {
                // The reflection wrapper is skipped, and the real cause's message is used with no
                // code matching.
                _type = EPasswordExceptionType.Unspecified;
                _message = this.InnerException.InnerException.Message;
            }
            else
            {
                string message = InnerException.Message;
                string outMessage = message;

                // Example: for "Bad value. (Exception from HRESULT: 0x80070056)", the text before
                // the last '(' becomes "Bad value. ". The tail " 0x80070056)" loses its final
                // character and is trimmed, which leaves "0x80070056" to compare against
                // ErrorCode_IncorrectPassword.
                int posIndex = message.IndexOf("HRESULT:");
                if (-1 != posIndex)
                {
                    string first = message.Substring(0, posIndex);
                    int first_posIndex = first.LastIndexOf('(');
                    if (-1 != first_posIndex)
                    {
                        outMessage = first.Substring(0, first_posIndex);

                        int second_startIndex = posIndex + "HRESULT:".Length;

                        // The "- 1" drops the last character of the message, which is expected to
                        // be the closing ')'.
                        string second = message.Substring(second_startIndex, message.Length - second_startIndex - 1).Trim();
                        if (second != null && second == ErrorCode_IncorrectPassword)
                        {
                            _type = EPasswordExceptionType.IncorrectPassword;
                        }
                        else if (second == ErrorCode_PasswordPolicy)
                        {
                            _type = EPasswordExceptionType.DoesNotMeetPolicy;
                        }
                    }
                    // Fallback for when there is no '(' or the exact tail did not match. It
                    // searches anywhere after "HRESULT:", checking the policy code before the
                    // incorrect-password code.
                    if (_type == EPasswordExceptionType.Unspecified)
                    {
                        string origString = message.Substring(posIndex);
                        if (origString.IndexOf(ErrorCode_PasswordPolicy) != -1)
                        {
                            _type = EPasswordExceptionType.DoesNotMeetPolicy;
                        }
                        else if (origString.IndexOf(ErrorCode_IncorrectPassword) != -1)
                        {
                            _type = EPasswordExceptionType.IncorrectPassword;
                        }
                    }
                }
                // If there is no "HRESULT:" or no '(' before it, the full original message is
                // kept.
                _message = outMessage;
            }
		}

		/// <summary>
		/// Exception message
		/// </summary>
		public override string Message
		{
			get
			{
				return _message;
			}
		}

		/// <summary>
		/// Type of an exception in LDAP terms
		/// </summary>
		public EPasswordExceptionType PasswordExceptionType
		{
			get
			{
				return _type;
			}
		}
	}
}

/*
 * Adds an email address and mobile phone number to the id and name from IdName, with a static copy
 * method and a JSON constructor.
 */
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.ActivityStreams
{
	public class UserBase : IdName
	{
		/// <summary>
		/// Builds a new instance from the four values; a null user throws NullReferenceException.
		/// </summary>
		public static UserBase Copy(UserBase user)
		{
			return new UserBase(user.Id, user.Name)
			{
				EmailAddress = user.EmailAddress,
				MobilePhoneNumber = user.MobilePhoneNumber
			};
		}

		// For Serialization-Deserialization 
		[JsonConstructor]
		public UserBase() { }

		public UserBase(string id, string name)
			: base(id, name)
		{
		}

		public string EmailAddress { get; set; }

		public string MobilePhoneNumber { get; set; }
	}
}

using DataObjects;
using DataObjects.Model;
using AlroLio;
using SQLite.Net;
using Utils;

namespace DataControllers
{
	/// <summary>
	/// Has no members.
	/// </summary>
	public class UserPasswordHistoryController
	{
		
	}
}

/*
 * Declares an empty public class with no members or behaviour.
 */
using DataObjects;
using DataObjects.Model;
using GVSecurity;
using SQLite.Net;
using Utils;

namespace DataControllers
{
	public class UserPasswordHistoryController
	{
		
	}
}

/*
 * Defines User and Group as Account subclasses that add no members, each passing its SID, name and
 * domain straight to the base constructor.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Text.RegularExpressions;

namespace MinoTia.WMI_UserGroup
{
    public class User : Account
    {
        public User(string sid, string name, string domain) : base(sid, name, domain)
        {
        }
    }

    public class Group : Account
    {
        public Group(string sid, string name, string domain) : base(sid, name, domain)
        {
        }
    }
}

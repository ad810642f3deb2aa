/*
 * Plain data holders for directory accounts: Account carries a SID, name and domain with value
 * equality, and UserGroup links one user to one group, either as two raw component strings or as
 * User and Group objects. Account's value equality lets a list of accounts reject duplicates
 * through Contains.
 */
namespace MinoTia.WMI_UserGroup
{
    /// <summary>
    /// Class of a user account
    /// </summary>
    public class Account : IAccount
    {
        #region Fields

        private string _sid;
        private string _name;
        private string _domain;
                
        #endregion

        #region Constructor

        /// <summary>
        /// Leaves all three fields null until the setters are used; GetHashCode still works then
        /// because string concatenation treats null as empty.
        /// </summary>
        public Account()
        { }

        public Account(string sid, string name, string domain)
        {
            _sid = sid;
            _name = name;
            _domain = domain;
        }
        #endregion

        #region Setter and Getter

        public string Sid
        {
            get
            {
                return _sid;
            }
            set
            {
                _sid = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string Domain
        {
            get
            {
                return _domain;
            }
            set
            {
                _domain = value;
            }
        }
        #endregion

        /// <summary>
        /// Accounts are equal when of the same type with the same Sid, Name and Domain.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The GetType comparison means an instance of a subclass never equals a plain Account
            // or an instance of another subclass, even when all three fields match.
            Account account = obj as Account;
            return account != null && account.GetType() == GetType() && account.Sid == Sid && account.Name == Name && account.Domain == Domain;
        }

        /// <summary>
        /// Joins the three fields with backslashes so equal accounts hash alike; e.g. Sid
        /// "S-1-5-21-1", Name "bob" and Domain "corp" hash the string S-1-5-21-1\bob\corp.
        /// </summary>
        public override int GetHashCode()
        {
            return (Sid + "\\" + Name + "\\" + Domain).GetHashCode();
        }
    }

    /// <summary>
    /// Class for a mapping between a user account on a group
    /// </summary>
    public class UserGroup : IAccount
    {
        private readonly string _groupComponent;
        private readonly string _partComponent;

        private User _user;
        private Group _group;

        /// <summary>
        /// Keeps only the raw component strings; User and Group stay null until they are set.
        /// </summary>
        public UserGroup(string groupComponent, string partComponent)
        {
            _groupComponent = groupComponent;
            _partComponent = partComponent;
        }

        /// <summary>
        /// PartComponent and GroupComponent stay null for a mapping built this way; the code that
        /// builds and saves mappings reads only User and Group.
        /// </summary>
        public UserGroup(User user, Group group)
        {
            _user = user;
            _group = group;
        }

        public string PartComponent
        {
            get
            {
                return _partComponent;
            }
        }

        public string GroupComponent
        {
            get
            {
                return _groupComponent;
            }
        }

        public User User
        {
            get
            {
                return _user;
            }
            set
            {
                _user = value;
            }
        }

        public Group Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
            }
        }
    }
}

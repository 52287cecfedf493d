/*
 * Wraps a user model with a localized role label for display, and builds the role choices and
 * checkbox states that user windows show. UserCollectionItem picks its Role string once, in its
 * constructor, from the user's numeric role. UserRoleType.RolesAsList returns label and number
 * pairs for a role picker, and adds the manager choice only when the signed-in user is a manager.
 * ApplyRoles sets checkbox states from two lists whose boxes are matched by control name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorriNor.UserWindows
{
    /// <summary>
    /// Role is worked out once in the constructor; assigning DataObject later leaves it unchanged,
    /// and a caller that wants listeners told of a change must call OnPropertyChanged itself.
    /// </summary>
    public class UserCollectionItem : System.ComponentModel.INotifyPropertyChanged
    {
        private DataObjects.Model.User _dataObject;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public UserCollectionItem(DataObjects.Model.User user)
        {
            this.DataObject = user;

            // UserRole is cast to EUserRoles, and a value that matches no case leaves Role null.
            // Editor maps to the UserRoleOwner string and Contributor to UserRoleContributer, the
            // same keys RolesAsList uses, so a list item and a picker entry show the same label.
            switch ((DataObjects.Model.User.EUserRoles)user.UserRole)
            {
                case DataObjects.Model.User.EUserRoles.Reader:
                    this.Role = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleReader");
                    break;
                case DataObjects.Model.User.EUserRoles.Contributor:
                    this.Role = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleContributer");
                    break;
                case DataObjects.Model.User.EUserRoles.Editor:
                    this.Role = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleOwner");
                    break;
                case DataObjects.Model.User.EUserRoles.Administrator:
                    this.Role = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleAdmin");
                    break;
                case DataObjects.Model.User.EUserRoles.Manager:
                    this.Role = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleManager");
                    break;
            }
        }

        public DataObjects.Model.User DataObject
        {
            get
            {
                return _dataObject;
            }
            set
            {
                _dataObject = value;
            }
        }
        
        public string Role
        {
            get;
            set;
        }
    }

    public class UserRoleType
    {
        public string Label { get; set; }
        public int Type { get; set; }

        /// <summary>
        /// A new list is built on each call, with Reader, Contributor, Editor and Administrator in
        /// that order. Each Type holds the enum's int value, so a selected entry's Type can be cast
        /// back to EUserRoles.
        /// </summary>
        static public List<UserRoleType> RolesAsList()
        {
            List<UserRoleType> userRoles = new List<UserRoleType>
            {
                new UserRoleType
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleReader"),
                    Type = (int)DataObjects.Model.User.EUserRoles.Reader
                },

                new UserRoleType
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleContributer"),
                    Type = (int)DataObjects.Model.User.EUserRoles.Contributor
                },

                new UserRoleType
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleOwner"),
                    Type = (int)DataObjects.Model.User.EUserRoles.Editor

                },
                new UserRoleType
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleAdmin"),
                    Type = (int)DataObjects.Model.User.EUserRoles.Administrator

                }
            };

            // Manager is added last and only when the signed-in user's IsManager() is true, so a
            // non-manager gets four entries and a manager gets five.
            if (Application.Context.Instance.UserContext.User.IsManager())
            {
                userRoles.Add(new UserRoleType
                {
                    Label = ResourceStringManager.Instance.ResourceManager.GetString("UserRoleManager"),
                    Type = (int)DataObjects.Model.User.EUserRoles.Manager
                });
            }

            return userRoles;
        }

        /// <summary>
        /// Neither list is reassigned; only the checkboxes' IsChecked and IsEnabled values change.
        /// </summary>
        static public void ApplyRoles(Boolean selectAllAvailable, ref List<CheckBox> roles, ref List<CheckBox> _allAccess)
        {
            if (selectAllAvailable == true)
            {
                foreach (CheckBox check in _allAccess)
                {
                    check.IsChecked = true;
                }
            }
            else
            {
                // go through ROLES and mark those as checked
                foreach (CheckBox check in roles)
                {
                    check.IsChecked = true;
                }
            }

            // all roles selected in all access need to be mode if disbaled
            foreach (var check in _allAccess)
            {
                // Boxes are paired by Name, not by reference. This pass runs after the checking
                // above and overrides it. With _allAccess {A,B,C}, roles {A,C} and
                // selectAllAvailable true, all three boxes are checked, then B is disabled and
                // unchecked. A box whose name is found keeps its current IsEnabled value.
                if (roles.Find(x => x.Name == check.Name) == null)
                {
                    check.IsEnabled = false;
                    check.IsChecked = false;
                }
            }
        }

        static public void ApplyRoleBasedOnType(DataObjects.Model.User.EUserRoles eUserRoles, ref List<CheckBox> _allAccess)
        {
        }
    }
}

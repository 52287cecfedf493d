/*
 * Holds the message, title, image URL and numeric id of one toast notification, and raises
 * PropertyChanged whenever one of them is set to a different value.
 */
using System.ComponentModel;
using System.Windows;

namespace DorriNor.Controls.Toast
{
    public class Notification : INotifyPropertyChanged
    {
        private string message;
        private int id;
        private string imageUrl;
        private string title;

        public string Message
        {
            get { return message; }
            set
            {
                // An equal value returns early, so setting the same value raises no event. Strings
                // compare by value here, and every setter below uses the same guard.
                if (message == value)
                {
                    return;
                }

                message = value;
                OnPropertyChanged("Message");
            }
        }

        public int Id
        {
            get { return id; }
            set
            {
                if (id == value)
                {
                    return;
                }

                id = value;
                OnPropertyChanged("Id");
            }
        }
          
        public string ImageUrl
        {
            get { return imageUrl; }
            set
            {
                if (imageUrl == value)
                {
                    return;
                }

                imageUrl = value;
                OnPropertyChanged("ImageUrl");
            }
        }
          
        public string Title
        {
            get { return title; }
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged("Title");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
   
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call raises nothing when there are no subscribers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

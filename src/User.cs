/*
 * Represents a user with a name fixed at construction and an integer balance that bindings can
 * show and edit as text.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace VendconnectTestApp
{
    public class User : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public User(string name, int balance)
        {
            Name = name;
            Balance = balance;
        }

        public string Name { get; private set; }
        int _balance;
        public int Balance {
            get { return _balance; }
            // Raises the change for BalanceString, not Balance, so only bindings to the text form
            // refresh.
            set { _balance = value; NotifyPropertyChanged("BalanceString"); }
        }
        public string BalanceString {
            get { return Balance.ToString(); }
            // int.Parse throws FormatException on non-numeric text, and the balance is then left
            // unchanged.
            set { Balance = int.Parse(value); }
        }

        void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

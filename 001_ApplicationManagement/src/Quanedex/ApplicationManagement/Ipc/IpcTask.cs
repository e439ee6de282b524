/*
 * Serves as an abstract base for IPC operations that publish their progress through property
 * change notifications. TargetPath, Status, Completed and Error can be set only by derived
 * classes, and each setter raises PropertyChanged only when the value actually differs.
 * ResultFlags is a plain auto-property and raises no notification. Derived classes expose the
 * underlying work through AsTask.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Quanedex.ApplicationManagement.Ipc
{
    public abstract class IpcTask : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _targetPath;

        public string TargetPath
        {
            get
            {
                return _targetPath;
            }
            protected set
            {
                // Equal values return early so listeners see no redundant change events.
                if (_targetPath == value)
                    return;

                _targetPath = value;
                OnPropertyChanged();
            }
        }

        private TaskStatus _status;

        public TaskStatus Status
        {
            get
            {
                return _status;
            }
            protected set
            {
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged();
            }
        }

        private bool _completed;
        
        public bool Completed
        {
            get
            {
                return _completed;
            }
            protected set
            {
                if (_completed == value)
                    return;

                _completed = value;
                OnPropertyChanged();
            }
        }

        private ErrorType _error;

        public ErrorType Error
        {

            get
            {
                return _error;
            }
            protected set
            {
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged();
            }
        }

        public ResultFlags ResultFlags { get; set; }

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so a call from Status reports
        /// "Status"; the null-conditional invoke skips raising when no handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public abstract Task AsTask();
    }
}

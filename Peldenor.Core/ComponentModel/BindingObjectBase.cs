using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Peldenor.Core.ComponentModel
{
    /// <summary>
    /// Base for objects that views bind to: property change notification, error and message
    /// events that views subscribe to, validation and disposal.
    /// </summary>
    public class BindingObjectBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by HandleException; a handler sets Handled when it has dealt with the error.
        /// </summary>
        public event EventHandler<UnhandledErrorEventArgs> UnhandledErrorOccurred;

        /// <summary>
        /// Raised by SendUserMessage; a view shows the message and sets Result.
        /// </summary>
        public event EventHandler<MessageEventArgs> UserMessageSent;

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Returns the property name of a lambda such as o =&gt; o.Name, also when the value is
        /// boxed by a conversion.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T, object>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException("propertyExpression");

            Expression body = propertyExpression.Body;
            if (body.NodeType == ExpressionType.Convert || body.NodeType == ExpressionType.ConvertChecked)
                body = ((UnaryExpression)body).Operand;

            var member = body as MemberExpression;
            if (member == null)
                throw new ArgumentException("The expression does not select a property.", "propertyExpression");

            return member.Member.Name;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises UnhandledErrorOccurred and returns whether a handler handled the error; the
        /// caller rethrows when it did not.
        /// </summary>
        protected bool HandleException(Exception exception)
        {
            var e = new UnhandledErrorEventArgs(exception);
            var handler = UnhandledErrorOccurred;
            if (handler != null)
                handler(this, e);
            return e.Handled;
        }

        /// <summary>
        /// Raises UserMessageSent and returns the answer: true for OK or Yes, false for No and
        /// null for Cancel or when no view shows the message.
        /// </summary>
        protected bool? SendUserMessage(string message, string caption = null, MessageType severity = MessageType.Default)
        {
            var e = new MessageEventArgs(message, caption, severity);
            RaiseEvent(UserMessageSent, e);
            return e.Result;
        }

        /// <summary>
        /// Calls each handler of the event with this object as sender.
        /// </summary>
        protected virtual void RaiseEvent(Delegate del, EventArgs e)
        {
            if (del == null)
                return;

            try
            {
                del.DynamicInvoke(this, e);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// Tells bound views that every property may have changed.
        /// </summary>
        protected virtual void RefreshPropertyBoundViews()
        {
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Returns an error message, or null or empty when the object is valid.
        /// </summary>
        public virtual string Validate()
        {
            return null;
        }

        /// <summary>
        /// Calls Dispose(true) and only then sets IsDisposed, so overrides can tell a first
        /// disposal from a later one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class BindingObjectBase<T> : BindingObjectBase
        where T : class
    {
        /// <summary>
        /// Takes the property name from a lambda such as o =&gt; o.Name.
        /// </summary>
        protected virtual void OnPropertyChanged(Expression<Func<T, object>> propertyExpression)
        {
            OnPropertyChanged(GetPropertyName(propertyExpression));
        }
    }
}

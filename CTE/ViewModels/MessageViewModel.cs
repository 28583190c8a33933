using System;
using Peldenor.Core.ViewModels;

namespace CTE.ViewModels
{
    /// <summary>
    /// A message with a caption and an image from the application resources, shown in a
    /// MessageWindow. OK closes it with true, Cancel (when shown) with false.
    /// </summary>
    public class MessageViewModel : ViewModelBase<MessageViewModel>
    {
        private readonly string _message;
        private readonly string _imageResourceKey;
        private readonly bool _isCancelVisible;

        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Key of an image source in the application resources; null shows no image.
        /// </summary>
        public string ImageResourceKey
        {
            get { return _imageResourceKey; }
        }

        public bool IsCancelVisible
        {
            get { return _isCancelVisible; }
        }

        public MessageViewModel(string caption, string message, string imageResourceKey, bool isCancelVisible)
        {
            Caption = caption;
            _message = message;
            _imageResourceKey = imageResourceKey;
            _isCancelVisible = isCancelVisible;
        }
    }
}

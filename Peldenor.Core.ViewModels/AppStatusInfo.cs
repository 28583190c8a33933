/*
 * Holds one status entry: a nullable ready state and optional text. A null part leaves that part
 * of the shown status unchanged. Default is one shared instance pairing Ready with empty text, and
 * Copy returns a separate instance with the same two values.
 */
namespace Peldenor.Core.ViewModels
{
    public class AppStatusInfo
    {
        public static AppStatusInfo Default
        {
            get { return _default; }
        }

        private static readonly AppStatusInfo _default = new AppStatusInfo(AppReadyState.Ready, string.Empty);

        public AppReadyState? State
        {
            get;
            set;
        }

        public string Text
        {
            get;
            set;
        }

        public AppStatusInfo(AppReadyState? state, string text = null)
        {
            State = state;
            Text = text;
        }

        public AppStatusInfo Copy()
        {
            return new AppStatusInfo(State, Text);
        }
    }
}

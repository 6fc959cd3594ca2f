// A stand-in for Steamworks.NET's Callback<T> and CallResult<T>: both are served by SteamAPI.RunCallbacks.
namespace Steamworks {
    public sealed class Callback<T> {
        public delegate void DispatchDelegate(T param);
        internal static readonly List<Callback<T>> registered = new();
        DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func) {
            var callback = new Callback<T> { func = func };
            lock (registered)
                registered.Add(callback);
            return callback;
        }
        public void Unregister() {
            lock (registered)
                registered.Remove(this);
        }
        internal static void Dispatch(T param) {
            Callback<T>[] list;
            lock (registered)
                list = registered.ToArray();
            foreach (var callback in list)
                callback.func(param);
        }
    }

    public sealed class CallResult<T> : SteamAPI.ICallResult {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        APIDispatchDelegate func;
        ulong call;

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T> { func = func };

        // A new Set replaces the call this object waited for, as in Steamworks.NET.
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null) {
            if (func != null)
                this.func = func;
            SteamAPI.Listen(this, call, hAPICall.m_SteamAPICall);
            call = hAPICall.m_SteamAPICall;
        }
        public bool IsActive() => call != 0;
        public void Cancel() {
            SteamAPI.Listen(this, call, 0);
            call = 0;
        }

        void SteamAPI.ICallResult.Deliver(object result, bool io_failure) {
            call = 0;
            func?.Invoke((T)result, io_failure);
        }
    }
}

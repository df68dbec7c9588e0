// Stand-in for MAUI's MessagingCenter, which MAUI 10 keeps internal: the Subscribe, Send and
// Unsubscribe overloads the app calls. As MAUI's, it holds subscribers weakly and matches a message
// by its name, the sender's type and the argument's type.
using System.Reflection;

namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public string Message;
            public Type SenderType, ArgsType;
            public WeakReference Target;
            public MethodInfo Method;
            public Delegate Callback;
        }

        static readonly List<Subscription> subscriptions = new();

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class =>
            Add(subscriber, message, typeof(TSender), null, callback);

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback) where TSender : class =>
            Add(subscriber, message, typeof(TSender), typeof(TArgs), callback);

        public static void Send<TSender>(TSender sender, string message) where TSender : class =>
            Deliver(message, typeof(TSender), null, sender, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
            Deliver(message, typeof(TSender), typeof(TArgs), sender, args);

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        static void Add(object subscriber, string message, Type senderType, Type argsType, Delegate callback)
        {
            ArgumentNullException.ThrowIfNull(subscriber);
            // A null callback fails here with a NullReferenceException, where MAUI's Subscribe
            // throws ArgumentNullException.
            var subscription = new Subscription { Subscriber = new WeakReference(subscriber), Message = message, SenderType = senderType, ArgsType = argsType, Method = callback.Method };
            // A callback on the subscriber itself is held weakly, any other callback strongly.
            if (callback.Target == subscriber)
                subscription.Target = new WeakReference(subscriber);
            else
                subscription.Callback = callback;
            lock (subscriptions) subscriptions.Add(subscription);
        }

        static void Remove(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.Subscriber.Target == subscriber && s.Message == message && s.SenderType == senderType && s.ArgsType == argsType);
        }

        static void Deliver(string message, Type senderType, Type argsType, object sender, object args)
        {
            List<Subscription> matches;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive || (s.Target != null && !s.Target.IsAlive));
                matches = subscriptions.Where(s => s.Message == message && s.SenderType == senderType && s.ArgsType == argsType).ToList();
            }
            foreach (var s in matches)
            {
                // A subscription removed by an earlier callback of this send is skipped.
                lock (subscriptions)
                    if (!subscriptions.Contains(s))
                        continue;
                var parameters = argsType == null ? new[] { sender } : new[] { sender, args };
                try
                {
                    if (s.Callback != null)
                        s.Callback.DynamicInvoke(parameters);
                    else if (s.Target.Target is object target)
                        s.Method.Invoke(target, parameters);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
                }
            }
        }
    }
}

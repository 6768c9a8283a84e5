// Stand-in for Prism.Core: PubSubEvent and PubSubEvent<T>, the base classes of the app's
// events, with Subscribe(action), Unsubscribe(token) and Publish.
// Publish runs every live subscriber synchronously on the publisher's thread, in subscription
// order; an exception in a subscriber reaches the publisher.
// As in Prism, Subscribe(action) does not keep the subscriber alive: the subscription holds the
// action's target weakly, so a view model that nothing else references stops receiving events
// once it is collected. Static methods are held strongly.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Prism.Events
{
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        readonly Guid _id = Guid.NewGuid();

        public bool Equals(SubscriptionToken other)
        {
            return other != null && other._id == _id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }
    }

    public abstract class EventBase
    {
        // One subscription: the token, the method and its target (weakly held).
        internal sealed class Subscription
        {
            public SubscriptionToken Token;
            public MethodInfo Method;
            public WeakReference Target;   // null for a static method
            public Type DelegateType;

            // Returns the action to run, or null when its target has been collected.
            public Delegate GetAction()
            {
                if (Target == null)
                    return Delegate.CreateDelegate(DelegateType, Method);
                var target = Target.Target;
                if (target == null)
                    return null;
                return Delegate.CreateDelegate(DelegateType, target, Method);
            }
        }

        readonly List<Subscription> _subscriptions = new List<Subscription>();

        internal SubscriptionToken AddSubscription(Delegate action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var subscription = new Subscription
            {
                Token = new SubscriptionToken(),
                Method = action.GetMethodInfo(),
                Target = action.Target == null ? null : new WeakReference(action.Target),
                DelegateType = action.GetType(),
            };
            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return subscription.Token;
        }

        // Drops dead subscriptions and returns the actions of the live ones.
        internal List<Delegate> GetLiveActions()
        {
            var actions = new List<Delegate>();
            lock (_subscriptions)
            {
                for (int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = _subscriptions[i].GetAction();
                    if (action == null)
                        _subscriptions.RemoveAt(i);
                    else
                        actions.Insert(0, action);
                }
            }
            return actions;
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Token.Equals(token));
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return AddSubscription(action);
        }

        public virtual void Publish()
        {
            foreach (var action in GetLiveActions())
                ((Action)action)();
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return AddSubscription(action);
        }

        public virtual void Publish(TPayload payload)
        {
            foreach (var action in GetLiveActions())
                ((Action<TPayload>)action)(payload);
        }
    }
}

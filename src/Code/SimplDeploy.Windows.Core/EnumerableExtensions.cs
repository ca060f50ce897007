using System;
using System.Collections.Generic;
using System.Linq;

namespace SimplDeploy.Collections.Generic
{
    public static class EnumerableExtensions
    {
        public static void Do<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>
        /// Does the action for each item until the condition is met; the condition is checked after each action,
        /// and before each action as well when <paramref name="checkBeforeAction"/> is set
        /// </summary>
        public static void DoUntil<T>(this IEnumerable<T> source, Action<T> action, Func<bool> until, bool checkBeforeAction)
        {
            foreach (var item in source)
            {
                if (checkBeforeAction && until()) return;
                action(item);
                if (until()) return;
            }
        }

        public static T[] ToArr<T>(this IEnumerable<T> source)
        {
            return source.ToArray();
        }

        public static IEnumerable<T> ExchangeSingleItemThatMatches<T>(this IEnumerable<T> source, Func<T, bool> predicate,
            T replacement)
        {
            var items = source.ToList();
            items[items.IndexOf(items.Single(predicate))] = replacement;
            return items;
        }
    }
}

/*
 * Builds expression predicates that start from an always-true seed and are chained with And, so
 * filters can be combined at run time.
 */
using System;
using System.Linq.Expressions;

namespace SelraBex.Lib.Utils
{
    public static class PredicateBuilder
    {
        public static Expression<Func<T, bool>> True<T>()
        {
            // The neutral seed for a chain of And calls.
            return t => true;
        }

        /// <summary>
        /// Both conditions, over the parameter of the first.
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            // Invoke binds the second lambda's own parameter to the first's, so the combined
            // lambda takes just one parameter.
            var secondBody = Expression.Invoke(second, first.Parameters);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first.Body, secondBody), first.Parameters);
        }
    }
}

/*
 * Filters a queryable to the elements whose selected key equals any of the given values. It builds
 * the test as an expression tree of equality checks joined by OrElse, so a LINQ provider can
 * translate it instead of running it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace NorvaVel.Reports.Services
{
    public static class QueryableFilterExtensions
    {
        public static IQueryable<TSource> WhereEqualsAny<TSource, TValue>(
            this IQueryable<TSource> source,
            IEnumerable<TValue> values,
            Expression<Func<TSource, TValue>> selector)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (selector == null)
            {
                throw new ArgumentNullException(nameof(selector));
            }

            // Duplicates are removed first, so values {1, 2, 2} produce only x => x.Key == 1 ||
            // x.Key == 2.
            TValue[] allowedValues = values?
                .Distinct()
                .ToArray()
                ?? Array.Empty<TValue>();

            if (allowedValues.Length == 0)
            {
                // Null or empty values give a filter that matches nothing, rather than leaving the
                // source unfiltered.
                return source.Where(_ => false);
            }

            // The selector's own parameter is reused, so the selector.Body inside each equality
            // stays bound to the lambda being built.
            ParameterExpression parameter = selector.Parameters[0];
            Expression body = null;

            foreach (TValue value in allowedValues)
            {
                BinaryExpression equality = Expression.Equal(
                    selector.Body,
                    Expression.Constant(value, typeof(TValue)));

                body = body == null
                    ? equality
                    : Expression.OrElse(body, equality);
            }

            return source.Where(Expression.Lambda<Func<TSource, bool>>(body, parameter));
        }
    }
}

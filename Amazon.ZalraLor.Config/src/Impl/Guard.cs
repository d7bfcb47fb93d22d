using System;
using System.IO;
using System.Linq.Expressions;
using JetBrains.Annotations;

// ReSharper disable once CheckNamespace
namespace Amazon.ZalraLor.Config.Impl
{
    /// <summary>
    /// Defines a general purpose guard clause, which performs a check against a condition and throws if it is not met
    /// </summary>
    /// <remarks>see: http://www.dnsimple.com/blog/2011/11/16/improve-code-readability-with-guard-clauses/ </remarks>
    [System.Diagnostics.DebuggerStepThrough]
    public static class Guard
    {
        /// <summary>
        /// Defines a guard to ensure reference passed is not null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="reference">The expression returning the reference to test</param>
        /// <param name="value">The value to test against null</param>
        public static void NotNull<T>(Expression<Func<T>> reference, T value) where T : class
        {
            // Only reference types are accepted; for a nullable struct use AgainstNull, which
            // checks HasValue instead.
            if (value == null)
            {
                // The parameter name comes from the lambda body, so a call such as NotNull(() =>
                // path, path) reports "path" in the exception.
                throw new ArgumentNullException(GetParameterName(reference), "Parameter cannot be null.");
            }
        }

        /// <summary>
        /// Defines a guard to ensure reference passed is not empty
        /// </summary>
        /// <param name="reference">The expression returning the reference to test</param>
        /// <param name="value">The value to test for emptiness</param>
        public static void NotNullOrEmpty(Expression<Func<string>> reference, string value)
        {
            // The null check must come first; the Length read below would otherwise throw
            // NullReferenceException instead of ArgumentNullException.
            NotNull(reference, value);

            // Whitespace-only strings pass this check; only a zero-length string is rejected.
            if (value.Length == 0)
            {
                throw new ArgumentException("Parameter cannot be empty.", GetParameterName(reference));
            }
        }

        /// <summary>
        /// Defines a guard to ensure reference passed is matches a particular pattern
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="reference">The expression returning the reference to test</param>
        /// <param name="value">The value to test against the predicate</param>
        /// <param name="validate">The predicate to use to validate the value</param>
        /// <param name="message">The message to display if the value does not match the predicate</param>
        public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string message)
        {
            // The predicate gets the value as passed, and a true result means valid; the
            // expression is read only to name the parameter.
            if (!validate(value))
            {
                throw new ArgumentException(message, GetParameterName(reference));
            }
        }

        /// <summary>
        /// Defines a guard to ensure reference passed is matches a particular pattern
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="reference">The expression returning the reference to test</param>
        /// <param name="value">The value to test against the predicate</param>
        /// <param name="validate">The predicate to use to validate the value</param>
        /// <param name="format">The string format of the exception message.</param>
        /// <param name="args">The arguments to be used in the message format.</param>
        public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string format, params object[] args)
        {
            if (!validate(value))
            {
                // The message is built only when the check fails, so the formatting cost is paid
                // only on the throwing path; a format with more placeholders than args throws
                // FormatException here.
                throw new ArgumentException(string.Format(format, args), GetParameterName(reference));
            }
        }

        /// <summary>
        /// Only a lambda whose body is a plain member access, such as a captured local, a field or
        /// a property, yields a name; anything else, like a method call or a constant, falls back
        /// to "expression".
        /// </summary>
        private static string GetParameterName(Expression reference)
        {
            string parameterName = "expression";
            var lambdaExpression = reference as LambdaExpression;
            if (lambdaExpression != null)
            {
                var memberExpression = lambdaExpression.Body as MemberExpression;
                if (memberExpression != null)
                {
                    // For a nested access such as () => a.b, this is the last member name, "b",
                    // not the full path.
                    parameterName = memberExpression.Member.Name;
                }
            }
            return parameterName;
        }


        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T value) where T : class
        {
            // The exception carries no parameter name or message; use the overloads below when the
            // caller must be identified.
            if (value == null)
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T value, string paramName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T value, string paramName, string message) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName, message);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T? value) where T : struct
        {
            // A nullable struct is boxed-free here; an empty Nullable counts as null and a default
            // value such as 0 passes.
            if (!value.HasValue)
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T? value, string paramName) where T : struct
        {
            if (!value.HasValue)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull<T>([NotNull] T? value, string paramName, string message) where T : struct
        {
            if (!value.HasValue)
            {
                throw new ArgumentNullException(paramName, message);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull([NotNull] string value)
        {
            // IsNull is an extension method, so it can be called on a null string without
            // throwing.
            if (value.IsNull())
            {
                throw new ArgumentNullException();
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull([NotNull] string value, string paramName)
        {
            if (value.IsNull())
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstNull([NotNull] string value, string paramName, string message)
        {
            if (value.IsNull())
            {
                throw new ArgumentNullException(paramName, message);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null or empty.
        /// </summary>
        /// <param name="value">value to test</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstEmpty([NotNull] string value)
        {
            // Null gets ArgumentException here, not ArgumentNullException, unlike the AgainstNull
            // overloads.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("string value must not be empty");
            }
        }

        /// <summary>
        /// throws an exception IF the value is null or empty.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstEmpty([NotNull] string value, string paramName)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException("string value must not be empty", paramName);
            }
        }


        /// <summary>
        /// typically used to validate output of functions against a InvalidOperationException
        /// </summary>
        /// <param name="value">the value we're testing for true</param>
        /// <param name="message">message that will appear in the exception</param>
        public static void AgainstFalse(bool value, string message)
        {
            // Despite the summary, a false value throws ArgumentException, not
            // InvalidOperationException.
            if (value == false)
            {
                throw new ArgumentException(message);
            }
        }

        /// <summary>
        /// typically used to validate output of functions against a InvalidOperationException
        /// </summary>
        /// <param name="value">the value we're testing for false</param>
        /// <param name="message">message that will appear in the exception</param>      
        /// <param name="param">name of the parameter (will appear in the exception)</param>
        public static void AgainstFalse(bool value, string message, string param)
        {
            if (value == false)
            {
                throw new ArgumentException(message, param);
            }
        }


        /// <summary>
        /// typically used to validate output of functions against a InvalidOperationException
        /// </summary>
        /// <param name="value">the value we're testing for true</param>
        /// <param name="message">message that will appear in the exception</param>
        public static void AgainstTrue(bool value, string message)
        {
            if (value == true)
            {
                throw new ArgumentException(message);
            }
        }


        /// <summary>
        /// typically used to validate output of functions against a InvalidOperationException
        /// </summary>
        /// <param name="value">the value we're testing for true</param>
        /// <param name="message">message that will appear in the exception</param>
        /// <param name="param">name of the parameter (will appear in the exception)</param>
        public static void AgainstTrue(bool value, string message, string param)
        {
            if (value == true)
            {
                throw new ArgumentException(message, param);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null, empty or whitespace.
        /// </summary>
        /// <param name="value">value to test</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstEmptyOrWhiteSpace([NotNull] string value)
        {
            // Unlike AgainstEmpty, a string of only spaces, tabs or newlines is rejected too.
            if (value.IsNullOrWhiteSpace())
            {
                throw new ArgumentException("string value must not be empty");
            }
        }

        /// <summary>
        /// throws an exception IF the value is null, empty or whitespace.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstEmptyOrWhiteSpace([NotNull] string value, string paramName)
        {
            if (value.IsNullOrWhiteSpace())
            {
                throw new ArgumentException("string value must not be empty", paramName);
            }
        }

        /// <summary>
        /// throws an exception IF the value is null or empty.
        /// </summary>
        /// <param name="value">value to test</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        [ContractAnnotation("value: null => halt")]
        public static void AgainstEmpty([NotNull] string value, string paramName, string message)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(message, paramName);
            }
        }

        /// <summary>
        /// throws an exception IF the value is NOT greater than or equal to the specified the lower limit
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="lowerLimit">the lower limit we check against</param>
        /// <param name="value">value to check</param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value) where T : IComparable<T>
        {
            // Equality passes; for example a lower limit of 1 accepts 1 and rejects 0. The limit
            // comes first and the value second, so swapping them reverses the check.
            if (value.CompareTo(lowerLimit) < 0)
            {
                // This constructor takes its one string as the parameter name, so the formatted
                // text ends up in ParamName rather than as the message.
                throw new ArgumentOutOfRangeException(string.Format("value: {0} must be GreaterOrEqual than lowerlimit {1}", value, lowerLimit));
            }
        }

        /// <summary>
        /// throws an exception IF the value is NOT greater than or equal to the specified the lower limit
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="lowerLimit">the lower limit we check against</param>
        /// <param name="value">value to check</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value, string paramName) where T : IComparable<T>
        {
            if (value.CompareTo(lowerLimit) < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, string.Format("value: {0} must be GreaterOrEqual than lowerlimit {1}", value, lowerLimit));
            }
        }


        /// <summary>
        /// throws an exception IF the value is NOT greater than or equal to the specified the lower limit
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="lowerLimit">the lower limit we check against</param>
        /// <param name="value">value to check</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        public static void GreaterOrEqual<T>(T lowerLimit, T value, string paramName, string message) where T : IComparable<T>
        {
            if (value.CompareTo(lowerLimit) < 0)
            {
                throw new ArgumentOutOfRangeException(paramName, message);
            }
        }


        /// <summary>
        /// throws an exception IF the value is NOT less than or equal to the upper limit.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="upperLimit">the upper limit we check against</param>
        /// <param name="value">value to check</param>
        public static void LessOrEqual<T>(T upperLimit, T value) where T : IComparable<T>
        {
            // Equality passes; an upper limit of 10 accepts 10 and rejects 11.
            if (value.CompareTo(upperLimit) > 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("value: {0} must be LessOrEqual than upperLimit {1}", value, upperLimit));
            }
        }


        /// <summary>
        /// throws an exception IF the value is NOT less than or equal to the upper limit.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="upperLimit">the upper limit we check against</param>
        /// <param name="value">value to check</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        public static void LessOrEqual<T>(T upperLimit, T value, string paramName) where T : IComparable<T>
        {
            if (value.CompareTo(upperLimit) > 0)
            {
                throw new ArgumentOutOfRangeException(paramName, string.Format("value: {0} must be LessOrEqual than upperLimit {1}", value, upperLimit));
            }
        }


        /// <summary>
        /// throws an exception IF the value is NOT less than or equal to the upper limit.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="upperLimit">the upper limit we check against</param>
        /// <param name="value">value to check</param>
        /// <param name="paramName">name of the parameter (will appear in the exception)</param>
        /// <param name="message">message that will appear in the exception</param>
        public static void LessOrEqual<T>(T upperLimit, T value, string paramName, string message) where T : IComparable<T>
        {
            if (value.CompareTo(upperLimit) > 0)
            {
                throw new ArgumentOutOfRangeException(paramName, message);
            }
        }


        /// <summary>
        /// throws an exception IF value1 and value2 are NOT equal.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value1">left side value</param>
        /// <param name="value2">right side value</param>
        /// <param name="message">message that will appear in the exception</param>
        public static void AreEqual<T>(T value1, T value2, string message) where T : IEquatable<T>
        {
            // Equals is called on value2, so a null value2 of a reference type throws
            // NullReferenceException rather than ArgumentException.
            if (value2.Equals(value1) == false)
            {
                throw new ArgumentException(message);
            }
        }

        /// <summary>
        /// argumentName is not used; the exception carries the message and the path that was
        /// checked.
        /// </summary>
        public static void AgainstFileNotExist(string filePath, string argumentName, string message)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(message, filePath);
            }
        }
    }
}

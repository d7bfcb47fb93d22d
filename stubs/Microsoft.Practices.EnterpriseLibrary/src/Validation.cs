// Stand-in for the Enterprise Library validation block (Microsoft.Practices.EnterpriseLibrary.Validation):
// validators built from the attributes on a type's public properties, then its [SelfValidation] methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;

namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
    /// <summary>
    /// One failed check.
    /// </summary>
    public class ValidationResult
    {
        public ValidationResult(string message, object target, string key, string tag, Validator validator)
        {
            Message = message;
            Target = target;
            Key = key;
            Tag = tag;
            Validator = validator;
        }

        public string Message { get; private set; }

        public object Target { get; private set; }

        public string Key { get; private set; }

        public string Tag { get; private set; }

        public Validator Validator { get; private set; }
    }

    /// <summary>
    /// The failed checks of one validation; valid when there are none.
    /// </summary>
    public class ValidationResults : IEnumerable<ValidationResult>
    {
        private readonly List<ValidationResult> results = new List<ValidationResult>();

        public bool IsValid { get { return results.Count == 0; } }

        public int Count { get { return results.Count; } }

        public void AddResult(ValidationResult validationResult)
        {
            results.Add(validationResult);
        }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class Validator
    {
        public abstract void DoValidate(object objectToValidate, object currentTarget, string key, ValidationResults validationResults);
    }

    /// <summary>
    /// Validates objects of one type: each attribute on a public property, then the self validation methods.
    /// </summary>
    public class Validator<T> : Validator
    {
        public ValidationResults Validate(T target)
        {
            var results = new ValidationResults();
            DoValidate(target, target, null, results);
            return results;
        }

        public override void DoValidate(object objectToValidate, object currentTarget, string key, ValidationResults validationResults)
        {
            if (objectToValidate == null)
            {
                validationResults.AddResult(new ValidationResult("The object to validate is null.", currentTarget, key, null, this));
                return;
            }
            var type = objectToValidate.GetType();
            // Only public, readable, non-indexed properties are scanned, so these attributes on
            // fields are ignored here, while the library validates public fields as well.
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                foreach (var attribute in property.GetCustomAttributes(typeof(ValueValidatorAttribute), true).Cast<ValueValidatorAttribute>())
                {
                    var value = property.GetValue(objectToValidate, null);
                    if (!attribute.IsValid(value))
                        validationResults.AddResult(new ValidationResult(attribute.MessageFor(property.Name), objectToValidate, property.Name, attribute.Tag, this));
                }
            }
            if (!type.IsDefined(typeof(HasSelfValidationAttribute), true))
                return;
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(SelfValidationAttribute), true) && m.ReturnType == typeof(void)
                            && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(ValidationResults)))
            {
                try
                {
                    method.Invoke(objectToValidate, new object[] { validationResults });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }
    }

    /// <summary>
    /// Creates the validators of types.
    /// </summary>
    public class ValidatorFactory
    {
        /// <summary>
        /// Every call gives a new validator that reads attributes and self validation methods only;
        /// rule sets and configuration sources, which the library's factory also uses, play no
        /// part.
        /// </summary>
        public virtual Validator<T> CreateValidator<T>()
        {
            return new Validator<T>();
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Validation.Validators
{
    /// <summary>
    /// A check of one property's value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public abstract class ValueValidatorAttribute : Attribute
    {
        public string ErrorMessage { get; set; }

        public string MessageTemplate { get; set; }

        public string Tag { get; set; }

        internal abstract bool IsValid(object value);

        internal abstract string DefaultMessage { get; }

        internal string MessageFor(string key)
        {
            // Here {0} receives the property name, while in the library's message templates {0} is
            // the validated value and {1} the key.
            return string.Format(MessageTemplate ?? ErrorMessage ?? DefaultMessage, key);
        }
    }

    /// <summary>
    /// The value must not be null.
    /// </summary>
    public class NotNullValidatorAttribute : ValueValidatorAttribute
    {
        internal override bool IsValid(object value)
        {
            return value != null;
        }

        internal override string DefaultMessage { get { return "The value cannot be null."; } }
    }

    /// <summary>
    /// A string whose length lies between the bounds, both included. A null string passes; pair with NotNull.
    /// </summary>
    public class StringLengthValidatorAttribute : ValueValidatorAttribute
    {
        private readonly int lowerBound;
        private readonly int upperBound;

        public StringLengthValidatorAttribute(int lowerBound, int upperBound)
        {
            this.lowerBound = lowerBound;
            this.upperBound = upperBound;
        }

        internal override bool IsValid(object value)
        {
            var text = value as string;
            return text == null || (text.Length >= lowerBound && text.Length <= upperBound);
        }

        internal override string DefaultMessage
        {
            get { return string.Format("The length of the value must fall within the range \"{0}\" (Inclusive) - \"{1}\" (Inclusive).", lowerBound, upperBound); }
        }
    }

    /// <summary>
    /// The type has methods marked <see cref="SelfValidationAttribute" />.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class HasSelfValidationAttribute : Attribute
    {
    }

    /// <summary>
    /// A method <c>void M(ValidationResults)</c> that adds the type's own checks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SelfValidationAttribute : Attribute
    {
    }
}

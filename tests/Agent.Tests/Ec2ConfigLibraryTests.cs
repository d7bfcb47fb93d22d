/*
 * Generates 200 passwords with lengths from 16 to 20 inclusive and checks each has an upper-case
 * letter, a lower-case letter, a digit and a non-alphanumeric character; equal bounds give exactly
 * that length.
 */
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Agent.Tests
{
    public class Ec2ConfigLibraryTests
    {
        [Fact]
        public void PasswordGeneratorMeetsLengthAndComplexity()
        {
            var generator = new PasswordGenerator();
            for (int i = 0; i < 200; i++)
            {
                string password = generator.Generate(16, 20);
                Assert.InRange(password.Length, 16, 20);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            }
            Assert.Equal(8, generator.Generate(8, 8).Length);
        }
    }
}

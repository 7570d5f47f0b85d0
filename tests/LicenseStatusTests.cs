/*
 * Checks how GetCurrentProductType chooses between the context's override and its product type.
 * The override is used only when hasOverride is set and overrideType is z5Q, Dw7, a8V or D8p. With
 * any other override, as with Rejected here, the product type Expired is returned instead. The
 * finally clears hasOverride again.
 */
using LicenseHelpers;
using Xunit;

namespace BELTENIA.Tests
{
    public class LicenseStatusTests
    {
        [Fact]
        public void AnOverrideOfTheFourListedTypesWinsAndAnyOtherFallsBackToTheProductType()
        {
            LicenseModel.LicenseContext context = LicenseAccessor.GetLicenseContext();
            try
            {
                context.WriteProductType(ValidationStatus.Expired);
                context.hasOverride = false;
                context.overrideType = ValidationStatus.Dw7;
                Assert.Equal(ValidationStatus.Expired, LicenseAccessor.GetCurrentProductType());

                context.hasOverride = true;
                foreach (ValidationStatus listed in new[] { ValidationStatus.z5Q, ValidationStatus.Dw7, ValidationStatus.a8V, ValidationStatus.D8p })
                {
                    context.overrideType = listed;
                    Assert.Equal(listed, LicenseAccessor.GetCurrentProductType());
                }
                context.overrideType = ValidationStatus.Rejected;
                Assert.Equal(ValidationStatus.Expired, LicenseAccessor.GetCurrentProductType());
            }
            finally
            {
                context.hasOverride = false;
            }
        }
    }
}

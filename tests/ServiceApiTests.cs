using ServiceApi;
using Xunit;

namespace Tests;

public class ServiceApiTests
{
    [Fact]
    public void ProfileTypesFallIntoTheirKinds()
    {
        // Enum.GetValues yields declaration order, which the expected arrays follow.
        ProfileType[] Where(Func<ProfileType, bool> rule) => Enum.GetValues<ProfileType>().Where(rule).ToArray();

        Assert.Equal([ProfileType.Vsc, ProfileType.Sw, ProfileType.Hybrid, ProfileType.NextVsc], Where(t => t.IsStoredType()));
        Assert.Equal([ProfileType.Vsc, ProfileType.Hybrid], Where(t => t.IsMicrosoftVscType()));
        Assert.Equal([ProfileType.Vsc, ProfileType.Hybrid, ProfileType.NextVsc], Where(t => t.IsVscType()));
        Assert.Equal([ProfileType.Totp, ProfileType.Hotp], Where(t => t.IsOtpType()));

        var deprecated = Where(t => t.IsDeprecatedAsStoredType());
        // Exactly nine types are deprecated as stored types.
        Assert.Equal(9, deprecated.Length);
        Assert.Contains(ProfileType.Yubi, deprecated);
        // Yubi is deprecated as a stored type though its name has no Deprecated_ prefix; Sc is not.
        Assert.All(deprecated, t => Assert.True(t == ProfileType.Yubi || t.ToString().StartsWith("Deprecated_")));
    }

    [Fact]
    public void ThrowOnErrorThrowsOnlyForErrorResults()
    {
        ServiceApiResult.Success().ThrowOnError();
        // Only the result code decides: Ok with an error detail still does not throw.
        new ServiceApiResult(ServiceApiResultCode.Ok, ErrorDetail.TokenNotFound).ThrowOnError();

        var failed = ServiceApiResult.NewError(ErrorDetail.UserCanceled, "Rejected");
        // The exception carries the same result instance, and its message is the argument.
        var e = Assert.Throws<ServiceApiException>(failed.ThrowOnError);
        Assert.Same(failed, e.Result);
        Assert.Equal("Rejected", e.Message);

        var bare = new ServiceApiException(ErrorDetail.PinResetFailure);
        // Without a message, the detail's name becomes the message.
        Assert.Equal("PinResetFailure", bare.Message);
        Assert.Null(bare.Result.Argument);
        Assert.Throws<ServiceApiException>(bare.Result.ThrowOnError);
    }
}

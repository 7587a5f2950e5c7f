/*
 * The sign-in token kept, read back and cleared.
 */
using BravaNo.Sharing;
using Xunit;

namespace BravaNo.Tests;

public class AccountStoreTests
{
    [Fact]
    public void TokenIsKeptReadAndCleared()
    {
        AccountStore.Clear();
        Assert.False(AccountStore.IsLoggedIn);
        Assert.Null(AccountStore.LoadToken());

        AccountStore.SaveToken("42|secret");
        Assert.True(AccountStore.IsLoggedIn);
        Assert.Equal("42|secret", AccountStore.LoadToken());

        AccountStore.Clear();
        Assert.Null(AccountStore.LoadToken());
    }
}

/*
 * Which sharing server addresses are allowed, and when two addresses name another server.
 */
using BravaNo.Sharing;
using Xunit;

namespace BravaNo.Tests;

public class ServerUrlPolicyTests
{
    [Theory]
    [InlineData("https://share.example.com", true)]
    [InlineData("http://localhost:5080", true)]
    [InlineData("http://share.example.com", false)]
    [InlineData("ftp://share.example.com", false)]
    [InlineData("share.example.com", false)]
    [InlineData("", false)]
    public void OnlyHttpsOrLocalHttpIsAllowed(string url, bool allowed) =>
        Assert.Equal(allowed, ServerUrlPolicy.IsAllowedServerUrl(url));

    [Theory]
    [InlineData("https://Share.Example.com/", "https://share.example.com", false)]
    [InlineData("https://share.example.com", "http://share.example.com", true)]
    [InlineData("https://share.example.com", "https://other.example.com", true)]
    [InlineData("http://localhost:5080", "http://localhost:5081", true)]
    public void DifferentServerMeansSchemeHostOrPort(string a, string b, bool different) =>
        Assert.Equal(different, ServerUrlPolicy.IsDifferentServer(a, b));
}

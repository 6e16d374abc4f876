using SDK.TALTANO.Common;
using Xunit;

public class NoConnectionTests
{
    [Fact]
    public void ExecuteScalarWithoutConnectionStringReturnsMinusOne()
    {
        Assert.Equal(-1, new SqlHelper().ExecuteScalar("SELECT 1"));
    }
}

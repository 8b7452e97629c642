namespace Client.Tests.App;

using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Exceptions;
using StreamJsonRpc;

public class ContractResponseTests
{
    private sealed class FailingContractLogic() : IncomingContractLogic<EmptyContract>(new EmptyContract())
    {
        public override Task<object?> ExecuteAsync(EmpowerIncomingContractLogic context) => throw new ErrorMessageException("Shown to the user", "details for the log");
    }

    [Fact]
    public async Task AFailureMeantForTheUserReachesTheUiWithItsText()
    {
        var error = await Assert.ThrowsAsync<LocalRpcException>(() => new EmpowerIncomingContractLogic(null!).ContractResponseAsync(new FailingContractLogic()));

        Assert.Equal(EmpowerIncomingContractLogic.ErrorMessageCode, error.ErrorCode);
        Assert.Equal("Shown to the user", error.Message);
    }
}

using Click2Dial.Core.Phone;

namespace Click2Dial.Core.Tests;

public class GrpCtiClientTests
{
    private static async Task<IReadOnlyList<LineStatus>> Lines(GrpCtiClient client)
    {
        var lines = await client.GetLineStatusAsync();
        Assert.True(lines.Ok, lines.Detail);
        return lines.Value;
    }

    private static Task<IReadOnlyList<LineStatus>> LineIs(GrpCtiClient client, int line, LineActivity activity) =>
        TestPhone.WaitFor(() => Lines(client), l => l[line - 1].Activity == activity);

    private static async Task Connected(GrpCtiClient client, string number)
    {
        Assert.True((await client.MakeCallAsync(number)).Ok);
        var lines = await LineIs(client, 1, LineActivity.Connected);
        Assert.Equal(number, lines[0].RemoteNumber);
    }

    [Fact]
    public async Task Reads_status_accounts_and_lines()
    {
        await using var phone = await TestPhone.StartAsync("--accounts", "201:Desk", "--unregistered", "202");
        using var client = new GrpCtiClient(phone.Connection());

        // CtiResult is compared by value, so both the outcome and the "free" status must match.
        Assert.Equal(new CtiResult<string>(CtiOutcome.Success, "free"), await client.GetPhoneStatusAsync());
        var accounts = await client.GetAccountsAsync();
        // Accounts are numbered from 0 in argument order. The unregistered 202 has an empty name
        // and its registered flag is false.
        Assert.Equal(
            [new SipAccount(0, "Desk", "201", "pbx.standin", true), new SipAccount(1, "", "202", "pbx.standin", false)],
            accounts.Value);
        // DisplayName falls back to the number when the name is empty.
        Assert.Equal("202", accounts.Value[1].DisplayName);
        Assert.All(await Lines(client), l => Assert.Equal(LineActivity.Idle, l.Activity));
    }

    [Fact]
    public async Task Call_is_made_held_resumed_and_hung_up()
    {
        await using var phone = await TestPhone.StartAsync();
        using var client = new GrpCtiClient(phone.Connection());

        Assert.True((await client.MakeCallAsync("02079460000")).Ok);
        Assert.Equal(LineActivity.Dialling, (await Lines(client))[0].Activity);
        await LineIs(client, 1, LineActivity.Connected);
        Assert.Equal("busy", (await client.GetPhoneStatusAsync()).Value);

        Assert.True((await client.PhoneOperationAsync(PhoneOperation.HoldCall)).Ok);
        await LineIs(client, 1, LineActivity.OnHold);
        Assert.True((await client.ResumeLineAsync(1)).Ok);
        await LineIs(client, 1, LineActivity.Connected);
        Assert.True((await client.PhoneOperationAsync(PhoneOperation.EndCall)).Ok);
        await LineIs(client, 1, LineActivity.Idle);

        // Ending a call when none is active is refused, and the detail names the phone's operation
        // endpoint.
        var again = await client.PhoneOperationAsync(PhoneOperation.EndCall);
        Assert.Equal(CtiOutcome.Refused, again.Outcome);
        Assert.Contains("api-phone_operation", again.Detail);
    }

    [Fact]
    public async Task Incoming_call_is_answered_and_another_refused()
    {
        await using var phone = await TestPhone.StartAsync();
        using var client = new GrpCtiClient(phone.Connection());

        phone.State.Ring("201", "Ann");
        // RemoteDisplay joins the caller's name and number with a middle dot.
        Assert.Equal("Ann · 201", (await LineIs(client, 1, LineActivity.Ringing))[0].RemoteDisplay);
        Assert.True((await client.PhoneOperationAsync(PhoneOperation.AcceptCall)).Ok);
        await LineIs(client, 1, LineActivity.Connected);

        phone.State.Ring("202", "");
        await LineIs(client, 2, LineActivity.Ringing);
        Assert.True((await client.PhoneOperationAsync(PhoneOperation.RejectCall)).Ok);
        var lines = await LineIs(client, 2, LineActivity.Idle);
        Assert.Equal(LineActivity.Connected, lines[0].Activity);
    }

    [Fact]
    public async Task Tones_and_transfer()
    {
        await using var phone = await TestPhone.StartAsync();
        using var client = new GrpCtiClient(phone.Connection());
        // Tones with no active call are refused.
        Assert.Equal(CtiOutcome.Refused, (await client.SendDtmfAsync("1")).Outcome);

        await Connected(client, "0123");
        Assert.True((await client.SendDtmfAsync("12*#")).Ok);
        Assert.True((await client.TransferAsync("205#")).Ok);
        await LineIs(client, 1, LineActivity.Idle);
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        await using var phone = await TestPhone.StartAsync();
        using var client = new GrpCtiClient(phone.Connection("wrong"));

        Assert.Equal(CtiOutcome.Refused, (await client.GetLineStatusAsync()).Outcome);
        Assert.Equal(CtiOutcome.Refused, (await client.MakeCallAsync("0123")).Outcome);
        // A client with the right password sees every line still idle, which shows the refused
        // dial changed nothing.
        using var owner = new GrpCtiClient(phone.Connection());
        Assert.All(await Lines(owner), l => Assert.Equal(LineActivity.Idle, l.Activity));
    }
}

using Dialogs;
using SmartCardAdmin;
using Xunit;

namespace Tests;

// Off Windows there is no resources.pri, so Strings.Localized gives back the key: the texts below
// show which key each result chose.
public class DialogsTests
{
    /// <summary>
    /// Each character is cast to a byte, so only characters up to U+00FF keep their value.
    /// </summary>
    private static SecurePin Pin(string s) => s.Aggregate(new SecurePin(), (p, ch) => p.WithCharAppended((byte)ch));

    /// <summary>
    /// The check ignores its arguments and returns whatever result() gives, so each test picks the
    /// outcome.
    /// </summary>
    private static PinChangeUnblockViewModel ChangeVm(PinDialogOptions options, Func<PinDialogResult> result, PinDialogContext context = PinDialogContext.Pin) =>
        new(context, options, (_, _, _) => result()) { PinOrPuk = Pin("1234"), NewPin1 = Pin("5678"), NewPin2 = Pin("5678") };

    [Fact]
    public void ResultTextPicksThePinOrPukKeyAndAppendsAttemptsLeft()
    {
        // The Pin context uses the plain status key, and the attempts left are appended after " -
        // ".
        Assert.Equal("Pin_Dialog_Status_Wrong - Pin_Dialog_Attempts_Remaining 2", new PinDialogResult(PinDialogStatus.Wrong, 2).ToLocalizedString(PinDialogContext.Pin));
        // With a PUK the key gains "Puk", and the count is appended even when it is zero.
        Assert.Equal("Pin_Dialog_Status_PukBlocked - Pin_Dialog_Attempts_Remaining 0", new PinDialogResult(PinDialogStatus.Blocked, 0).ToLocalizedString(PinDialogContext.Puk));
        Assert.Equal("Pin_Dialog_Status_PukOk", new PinDialogResult(PinDialogStatus.Ok).ToLocalizedString(PinDialogContext.Puk));
        // Complexity has no PUK key, and when no count is given nothing is appended.
        Assert.Equal("Pin_Dialog_Status_Complexity", new PinDialogResult(PinDialogStatus.Complexity).ToLocalizedString(PinDialogContext.Puk));
    }

    [Fact]
    public void ChangeAndUnblockSubmitOnlyWithAPinAndTwoEqualNewPins()
    {
        var vm = ChangeVm(PinDialogOptions.WithPin, () => new(PinDialogStatus.Ok));
        Assert.True(vm.CanSubmit);
        vm.NewPin2 = Pin("5679");
        // New PINs that differ turn submit off.
        Assert.False(vm.CanSubmit);
        vm.NewPin2 = Pin("5678");
        vm.PinOrPuk = new SecurePin();
        // An empty PIN or PUK turns it off too.
        Assert.False(vm.CanSubmit);
        vm.PinOrPuk = Pin("1");
        vm.NewPin1 = vm.NewPin2 = new SecurePin();
        // Two new PINs that are equal but empty also turn it off.
        Assert.False(vm.CanSubmit);
    }

    [Fact]
    public void OptionsDecideWhichPinIsOfferedAndWhichTheCheckGets()
    {
        bool? used = null;
        SecurePin? given = null;
        PinChangeUnblockViewModel vm = new(PinDialogContext.Pin, PinDialogOptions.WithAdminKey, (pin, newPin, useSignaturePin) =>
        {
            (used, given) = (useSignaturePin, newPin);
            return new(PinDialogStatus.Ok);
        }) { PinOrPuk = Pin("1234"), NewPin1 = Pin("5678"), NewPin2 = Pin("5678") };
        // WithAdminKey offers only the signature PIN and preselects it. The check then gets true
        // together with the new PIN.
        Assert.Equal((true, true, true), (vm.HasSignaturePin, vm.HasOnlySignaturePin, vm.UseSignaturePin));
        vm.OnSubmitCommand.Execute(null);
        Assert.True(used);
        Assert.True(SecurePin.AreEqualPins(Pin("5678"), given));

        var either = ChangeVm(PinDialogOptions.WithPinOrAdminKey, () => new(PinDialogStatus.Ok));
        // WithPinOrAdminKey offers the signature PIN without preselecting it, and WithPin does not
        // offer it at all.
        Assert.Equal((true, false, false), (either.HasSignaturePin, either.HasOnlySignaturePin, either.UseSignaturePin));
        Assert.False(ChangeVm(PinDialogOptions.WithPin, () => new(PinDialogStatus.Ok)).HasSignaturePin);
    }

    [Fact]
    public void ChangeResultsKeepTheDialogOpenUntilOk()
    {
        var wrong = ChangeVm(PinDialogOptions.WithPin, () => new(PinDialogStatus.Wrong, 2), PinDialogContext.Puk);
        wrong.OnSubmitCommand.Execute(null);
        Assert.False(wrong.Success || wrong.ComplexityError);
        Assert.Equal("Pin_Dialog_Status_PukWrong - Pin_Dialog_Attempts_Remaining 2", wrong.WhatsUp);
        // The PUK is asked again; the new PINs stay.
        Assert.True(SecurePin.IsNullOrEmpty(wrong.PinOrPuk));
        Assert.Equal(4, wrong.NewPin1.Length);

        var complex = ChangeVm(PinDialogOptions.WithPin, () => new(PinDialogStatus.Complexity, 3));
        complex.OnSubmitCommand.Execute(null);
        Assert.True(complex.ComplexityError);
        // A complexity refusal clears both new PINs, so submit stays off until they are typed
        // again. The old PIN stays.
        Assert.False(complex.Success || complex.CanSubmit);
        Assert.True(SecurePin.IsNullOrEmpty(complex.NewPin1) && SecurePin.IsNullOrEmpty(complex.NewPin2));
        Assert.Equal(4, complex.PinOrPuk.Length);

        var failing = ChangeVm(PinDialogOptions.WithPin, () => throw new InvalidOperationException("card gone"));
        failing.OnSubmitCommand.Execute(null);
        // An exception shows the generic error key, not its message, unlike the prompt below.
        Assert.Equal((false, "Pin_Dialog_Error"), (failing.Success, failing.WhatsUp));

        var ok = ChangeVm(PinDialogOptions.WithPin, () => new(PinDialogStatus.Ok));
        ok.OnSubmitCommand.Execute(null);
        Assert.True(ok.Success);
        Assert.False(ok.ComplexityError);
    }

    [Fact]
    public void PromptStaysOpenOnAWrongPinOrAFailingCheckAndShowsWhy()
    {
        var results = new Queue<Func<PinDialogResult>>([
            () => new(PinDialogStatus.Wrong, 1),
            () => throw new Exception("Could not open the file with this password"),
            () => new(PinDialogStatus.Ok)]);
        // Each submit takes the next result from the queue.
        var vm = new PinPromptViewModel(_ => results.Dequeue()());

        vm.Pin = Pin("1");
        Assert.True(vm.CanSubmit);
        vm.OnSubmitCommand.Execute(null);
        // A wrong PIN is cleared, which turns submit off until another PIN is typed.
        Assert.Equal((false, false, "Pin_Dialog_Status_Wrong - Pin_Dialog_Attempts_Remaining 1"), (vm.Success, vm.CanSubmit, vm.WhatsUp));
        Assert.True(SecurePin.IsNullOrEmpty(vm.Pin));

        vm.Pin = Pin("2");
        vm.OnSubmitCommand.Execute(null);
        // Here the prompt shows the exception's own message.
        Assert.Equal((false, "Could not open the file with this password"), (vm.Success, vm.WhatsUp));

        vm.Pin = Pin("3");
        vm.OnSubmitCommand.Execute(null);
        Assert.True(vm.Success);
        // The accepted PIN is kept after Ok.
        Assert.True(SecurePin.AreEqualPins(Pin("3"), vm.Pin));
    }

    [Fact]
    public void ResetClosesOnlyAfterOkAndClearsPinsTheCardRefuses()
    {
        var closed = 0;
        var status = PinDialogStatus.Complexity;
        // The lambda reads status at each call, so setting it below changes the next result.
        // closed counts calls of the close callback.
        var vm = new PinResetViewModel(_ => Task.FromResult(new PinDialogResult(status, 2)), () => closed++);
        vm.NewPin1 = vm.NewPin2 = Pin("1234");
        Assert.True(vm.CanSubmit);

        vm.OnSubmitCommand.Execute(null);
        // Before an Ok, the callback is not called and MayClose(true) is refused while
        // MayClose(false) is allowed. The refused new PINs are cleared.
        Assert.Equal((0, false, false), (closed, vm.CanSubmit, vm.MayClose(true)));
        Assert.True(vm.MayClose(false));
        Assert.True(SecurePin.IsNullOrEmpty(vm.NewPin1));

        status = PinDialogStatus.Ok;
        vm.NewPin1 = vm.NewPin2 = Pin("98765");
        vm.OnSubmitCommand.Execute(null);
        // Ok calls the close callback once, and MayClose(true) then allows closing.
        Assert.Equal((1, true), (closed, vm.MayClose(true)));
    }
}

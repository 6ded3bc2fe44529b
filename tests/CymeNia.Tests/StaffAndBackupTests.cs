/*
 * Tests staff logins and backups through the client against the in-process server. A login is
 * invited, confirmed with its code, edited and switched off and on. A manual copy is restored, and
 * the counter then reloads to the copy's state.
 */
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.Tests;

public class StaffAndBackupTests
{
    [Fact]
    public async Task A_staff_login_is_confirmed_by_its_mailed_code_edited_and_switched_off_and_on()
    {
        var client = (await TestShop.OpenAsync()).Client;
        var login = await client.InviteStaffAsync("Ravi", "ravi@example.com", "Counter123", "cashier");
        Assert.Equal("PendingOtp", login.Status);

        // A wrong code is refused and the server's message comes through in the ApiException.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => client.ConfirmStaffAsync(login.Id, "000000"));
        Assert.StartsWith("That code is not right", wrong.Message);
        // The code is read straight from the server's StaffBook, since the stub only writes it to
        // the console.
        var code = (await TestShop.StateAsync()).LastCode(login.Id)!;
        Assert.Equal("Active", (await client.ConfirmStaffAsync(login.Id, code)).Status);

        var edited = await client.UpdateStaffAsync(login.Id, "Ravi Kumar", "pharmacist");
        Assert.Equal(("Ravi Kumar", "pharmacist"), (edited.Name, edited.Role));
        // Switching off sets Disabled and switching on sets Active again; this works only once the
        // login is confirmed.
        Assert.Equal("Disabled", (await client.SetStaffActiveAsync(login.Id, false)).Status);
        Assert.Equal("Active", (await client.SetStaffActiveAsync(login.Id, true)).Status);

        var staff = await client.StaffAsync();
        Assert.True(staff[0].IsOwner);
        Assert.Contains(staff, s => s.Id == login.Id && s.Name == "Ravi Kumar");
    }

    [Fact]
    public async Task A_restored_copy_puts_the_books_back_and_every_counter_reloads_to_it()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");
        await cloud.SaveAsync(new Change("Item").Upsert("items", para, para.Id));
        var copy = await cloud.Client.TakeCopyAsync();
        // The copy holds one row, the single item saved so far.
        Assert.Equal(("manual", 1), (copy.Kind, copy.Rows));
        var later = TestShop.Tablet("CETIRIZINE");
        await cloud.SaveAsync(new Change("Item").Upsert("items", later, later.Id));

        // Restoring first saves the current books as the Before copy, then replaces them with the
        // copy.
        var restored = await cloud.Client.RestoreAsync(copy.Id);

        Assert.Equal(copy.Id, restored.Restored.Id);
        Assert.True(await cloud.RefreshAsync());
        Assert.Equal([para.Id], cloud.Books.Items.Keys);
        Assert.Equal(restored.Epoch, cloud.Books.Epoch);
        var copies = await cloud.Client.CopiesAsync();
        // The list is expected newest first: the Before copy taken by the restore, then the manual
        // copy.
        Assert.Equal([restored.Before.Id, copy.Id], copies.Select(c => c.Id));
        Assert.Equal(restored.Before.SizeBytes, (await cloud.Client.BooksFileAsync()).Length);
    }
}

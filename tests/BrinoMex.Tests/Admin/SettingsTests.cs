/*
 * The settings jobs through the services as AddBrinoMexCore joins them: restore defaults, office
 * profile and logo, appearance, modules and sidebar, dashboard cards, number prefixes, taxes,
 * reference lists and custom fields with their values.
 */
using BrinoMex.Core.Abstractions;
using BrinoMex.Core.Audit;
using BrinoMex.Core.Cases;
using BrinoMex.Core.Common;
using BrinoMex.Core.Configuration;
using BrinoMex.Core.CustomFields;
using BrinoMex.Core.Dashboard;
using BrinoMex.Core.Finance;
using BrinoMex.Core.Modules;
using BrinoMex.Core.Numbering;
using BrinoMex.Core.Office;
using BrinoMex.Core.Security;
using BrinoMex.Core.Staff;
using BrinoMex.Tests.Support;
using static BrinoMex.Tests.Records.RecordsSeed;

namespace BrinoMex.Tests.Admin;

/// <summary>
/// Each test opens its own TestHost under using, so the host is disposed when the test ends; most
/// tests sign in as administrator first through AdminAsync.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Returns a host whose session is already the administrator. A test that must write to a store
    /// before anyone signs in builds its host by hand instead.
    /// </summary>
    private static async Task<TestHost> AdminAsync()
    {
        var host = new TestHost();
        await host.SignInAdminAsync();
        return host;
    }

    [Fact]
    public async Task RestoreDefaults_CopiesConfigurationFirst_ThenResets()
    {
        // One setting of each kind is changed first: a disabled module, English at font size 16, a
        // new client custom field and a new document type. That gives the restore something to
        // back up and something to reset.
        using var host = await AdminAsync();
        var modules = host.Get<IModuleService>();
        var appearance = host.Get<IAppearanceService>();
        await modules.SetEnabledAsync("contracts", false);
        await appearance.SaveAsync(new AppearanceSettings { Language = "en", FontSize = 16 });
        var field = (await host.Get<ICustomFieldService>().AddAsync(new CustomFieldDefinition { ModuleKey = "clients", LabelAr = "الرقم الآلي" })).Value;
        await host.Get<ILookupService>().AddAsync(LookupKeys.DocumentTypes, new LookupItemInput { NameAr = "صنف جديد" });

        // RestoreDefaultsAsync returns the folder it wrote its backup to.
        var folder = await host.Get<IConfigurationService>().RestoreDefaultsAsync();

        Assert.StartsWith(host.Paths.BackupsDirectory, folder);
        // The single Appearance file in the backup still holds 16, which shows that the copy was
        // taken before the font size went back to 14.
        Assert.Contains("16", File.ReadAllText(Directory.GetFiles(folder, "Appearance*", SearchOption.AllDirectories).Single()));
        Assert.True(modules.IsAvailable("contracts"));
        // The language stays at en after the restore, while the font size returns to 14.
        Assert.Equal(("en", 14.0), (appearance.Current.Language, appearance.Current.FontSize));
        // The custom field is not deleted. It is still found when inactive fields are included,
        // but it is no longer active.
        Assert.False((await host.Get<ICustomFieldService>().GetDefinitionsAsync("clients", includeInactive: true)).Single(f => f.Id == field.Id).IsActive);
        // The added document type, which is not in use, is gone from the list even when inactive
        // items are included.
        Assert.DoesNotContain(await host.Get<ILookupService>().GetItemsAsync(LookupKeys.DocumentTypes, true), i => i.NameAr == "صنف جديد");
        // The audit log, queried with every argument null, holds a RestoreDefaults entry.
        Assert.Contains(await host.Get<IAuditService>().QueryAsync(null, null, null, null), e => e.Action == "RestoreDefaults");
    }

    [Fact]
    public async Task RestoreDefaults_KeepsAnItemInUseWhoseCodeIsNoLongerADefault_Disabled()
    {
        // The item is written straight to the lookup store before sign-in, so the case types hold
        // an item whose code is not one of the defaults.
        using var host = new TestHost();
        var retired = new LookupItem { Code = "retired", NameAr = "نوع قديم" };
        await host.Get<ILookupStore>().SaveAsync(LookupKeys.CaseTypes, [retired]);
        await host.SignInAdminAsync();
        // A case that uses the retired type puts the item in use.
        Ok(await host.Get<ICaseService>().CreateAsync(new Case
        {
            Subject = "مطالبة", ClientId = (await host.ClientAsync()).Id, TypeId = retired.Id,
            StatusId = await host.LookupAsync(LookupKeys.CaseStatuses, "new"),
        }));

        await host.Get<IConfigurationService>().RestoreDefaultsAsync();

        // The unused document type in the test above is removed. This in-use item survives the
        // restore and is only deactivated.
        Assert.False((await host.Get<ILookupService>().GetItemsAsync(LookupKeys.CaseTypes, true)).Single(i => i.Id == retired.Id).IsActive);
    }

    [Fact]
    public async Task SettingsWrites_RefusedWithoutSettingsManage()
    {
        // A Lawyer-role user is created and the session switched to it, so every later call runs
        // without the settings permission.
        using var host = await AdminAsync();
        var lawyer = (await host.Get<IUserService>().GetRolesAsync()).Single(r => r.NameEn == "Lawyer");
        await host.Get<IUserService>().CreateUserAsync(new User { Username = "lawyer", FullName = "Lawyer", RoleId = lawyer.Id }, "Lawyer123");
        var auth = host.Get<IAuthenticationService>();
        await auth.LogoutAsync();
        Assert.True((await auth.LoginAsync("lawyer", "Lawyer123")).Success);

        // Each service reports its refusal in the result, with Err_Forbidden as the only error.
        string[] forbidden = ["Err_Forbidden"];
        Assert.Equal(forbidden, (await host.Get<IOfficeProfileService>().SaveAsync(new OfficeProfile { NameAr = "مكتب" })).Errors);
        Assert.Equal(forbidden, (await host.Get<IModuleService>().SetEnabledAsync("tasks", false)).Errors);
        Assert.Equal(forbidden, (await host.Get<IDashboardService>().MoveAsync("clients.active", 1)).Errors);
        Assert.Equal(forbidden, (await host.Get<INumberingService>().SetPrefixAsync("clients", "AB")).Errors);
        Assert.Equal(forbidden, (await host.Get<ITaxService>().SetEnabledAsync(true)).Errors);
        Assert.Equal(forbidden, (await host.Get<ILookupService>().AddAsync(LookupKeys.JobTitles, new LookupItemInput { NameAr = "س" })).Errors);
        Assert.Equal(forbidden, (await host.Get<ICustomFieldService>().AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "س" })).Errors);
        // RestoreDefaultsAsync does not return a result. It throws PermissionDeniedException
        // instead.
        await Assert.ThrowsAsync<PermissionDeniedException>(() => host.Get<IConfigurationService>().RestoreDefaultsAsync());
        // The refused SetEnabledAsync call left the tasks module available.
        Assert.True(host.Get<IModuleService>().IsAvailable("tasks"));
    }

    [Fact]
    public async Task OfficeProfile_Saved_WithNameAndEmailChecks()
    {
        using var host = await AdminAsync();
        var office = host.Get<IOfficeProfileService>();

        // One result carries both errors, in this order: one for the blank Arabic name and one for
        // the email a@b.
        Assert.Equal(["Err_OfficeNameArRequired", "Err_EmailFormat"], (await office.SaveAsync(new OfficeProfile { NameAr = " ", Email = "a@b" })).Errors);
        // The error key carries the limit after a space. Here a 151-character phone breaks the
        // limit of 150 and gives Err_NameTooLong.
        Assert.Equal(["Err_NameTooLong 150"], (await office.SaveAsync(new OfficeProfile { NameAr = "مكتب", Phone = new string('1', 151) })).Errors);
        Assert.True((await office.SaveAsync(new OfficeProfile { NameAr = " مكتب المحاماة ", Email = "office@law.kw" })).Success);

        var stored = await host.Get<ISettingsStore>().GetAsync<OfficeProfile>(OfficeProfileService.StoreKey);
        // The spaces around the name are trimmed in the stored profile and in Current alike.
        Assert.Equal(("مكتب المحاماة", "office@law.kw"), (stored.NameAr, stored.Email));
        Assert.Equal("مكتب المحاماة", office.Current.NameAr);
    }

    [Fact]
    public async Task OfficeLogo_SetAndRemoved_WithFormatAndSizeChecks()
    {
        using var host = await AdminAsync();
        var office = host.Get<IOfficeProfileService>();
        // Three files sit beside the host root: a logo with an upper-case .PNG extension, a GIF,
        // and a JPEG one byte over MaxLogoBytes.
        var source = Path.Combine(host.Paths.Root, "logo.PNG");
        File.WriteAllBytes(source, [1, 2, 3]);
        var gif = Path.ChangeExtension(source, ".gif");
        File.WriteAllBytes(gif, [1]);
        var big = Path.ChangeExtension(source, ".jpg");
        File.WriteAllBytes(big, new byte[OfficeProfileService.MaxLogoBytes + 1]);

        // The GIF fails on format, the large JPEG fails on size, and a path that does not exist
        // gives Err_FileNotFound.
        Assert.Equal(["Err_LogoFormat"], (await office.SetLogoAsync(gif)).Errors);
        Assert.Equal(["Err_LogoSize"], (await office.SetLogoAsync(big)).Errors);
        Assert.Equal(["Err_FileNotFound"], (await office.SetLogoAsync(source + ".missing")).Errors);
        // The upper-case .PNG extension is accepted.
        Assert.True((await office.SetLogoAsync(source)).Success);
        var logo = office.LogoPath!;
        // The logo is copied into the branding directory with its bytes unchanged.
        Assert.Equal(host.Paths.BrandingDirectory, Path.GetDirectoryName(logo));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(logo));

        // Removal clears LogoPath, deletes the copied file and clears the stored file name.
        Assert.True((await office.RemoveLogoAsync()).Success);
        Assert.Null(office.LogoPath);
        Assert.False(File.Exists(logo));
        Assert.Null((await host.Get<ISettingsStore>().GetAsync<OfficeProfile>(OfficeProfileService.StoreKey)).LogoFileName);
    }

    [Fact]
    public async Task Appearance_LanguageAndFontSizeSaved_UnsupportedValuesFallBack()
    {
        using var host = await AdminAsync();
        var appearance = host.Get<IAppearanceService>();

        await appearance.SaveAsync(new AppearanceSettings { Language = "en", FontSize = 16 });
        var stored = await host.Get<ISettingsStore>().GetAsync<AppearanceSettings>(AppearanceService.StoreKey);
        Assert.Equal(("en", 16.0), (stored.Language, stored.FontSize));

        // The unsupported values are not kept as given: the language fr becomes ar and the font
        // size 30 becomes 14.
        await appearance.SaveAsync(new AppearanceSettings { Language = "fr", FontSize = 30 });
        Assert.Equal(("ar", 14.0), (appearance.Current.Language, appearance.Current.FontSize));
    }

    [Fact]
    public async Task Module_DisabledAndEnabled_NavigationFollows()
    {
        using var host = await AdminAsync();
        var modules = host.Get<IModuleService>();
        var authz = host.Get<IAuthorizationService>();
        Assert.Contains(modules.GetNavigation(authz), m => m.Key == "tasks");

        Assert.True((await modules.SetEnabledAsync("tasks", false)).Success);
        Assert.False(modules.IsAvailable("tasks"));
        Assert.DoesNotContain(modules.GetNavigation(authz), m => m.Key == "tasks");
        // The disabled flag is persisted in the ModuleSettings stored under ModulesKey, not only
        // held in memory.
        Assert.False((await host.Get<ISettingsStore>().GetAsync<ModuleSettings>(ModuleService.ModulesKey)).Modules.Single(m => m.Key == "tasks").IsEnabled);

        Assert.True((await modules.SetEnabledAsync("tasks", true)).Success);
        Assert.Contains(modules.GetNavigation(authz), m => m.Key == "tasks");
        // An unknown module key gives Err_NotFound.
        Assert.Equal(["Err_NotFound"], (await modules.SetEnabledAsync("nothing", false)).Errors);
    }

    [Fact]
    public async Task Sidebar_OrderAndVisibilitySaved()
    {
        using var host = await AdminAsync();
        var modules = host.Get<IModuleService>();
        var authz = host.Get<IAuthorizationService>();
        var before = modules.GetStatuses().Select(s => s.Definition.Key).ToList();

        // With a starting order of A, B, C, moving C by -1 gives A, C, B. Moving A by -5 then
        // leaves it at the top, so the first three stay A, C, B.
        Assert.True((await modules.MoveAsync(before[2], -1)).Success);
        Assert.True((await modules.MoveAsync(before[0], -5)).Success);
        var after = modules.GetStatuses().Select(s => s.Definition.Key).ToList();
        Assert.Equal([before[0], before[2], before[1]], after.Take(3));

        // Hiding a module from the sidebar is not the same as disabling it: clients stays
        // available but leaves the navigation.
        Assert.True((await modules.SetSidebarVisibleAsync("clients", false)).Success);
        Assert.True(modules.IsAvailable("clients"));
        Assert.DoesNotContain(modules.GetNavigation(authz), m => m.Key == "clients");
        var stored = await host.Get<ISettingsStore>().GetAsync<NavigationSettings>(ModuleService.NavigationKey);
        // The stored items, sorted by Order, follow the same order that GetStatuses reports.
        Assert.Equal(after, stored.Items.OrderBy(i => i.Order).Select(i => i.Key));
        Assert.False(stored.Items.Single(i => i.Key == "clients").ShowInSidebar);
    }

    [Fact]
    public async Task DashboardCards_OrderAndVisibilitySaved()
    {
        using var host = await AdminAsync();
        var dashboard = host.Get<IDashboardService>();
        var authz = host.Get<IAuthorizationService>();
        var keys = (await dashboard.GetStatusesAsync()).Select(s => s.Provider.Key).ToList();

        // With cards K0 to K3, moving K1 by -1 gives K1, K0, K2, K3. Disabling K2 then leaves K1,
        // K0, K3 visible.
        Assert.True((await dashboard.MoveAsync(keys[1], -1)).Success);
        Assert.True((await dashboard.SetEnabledAsync(keys[2], false)).Success);

        var visible = (await dashboard.GetVisibleCardsAsync(authz)).Select(c => c.Key).ToList();
        Assert.Equal([keys[1], keys[0], keys[3]], visible.Take(3));
        var stored = await host.Get<ISettingsStore>().GetAsync<DashboardSettings>(DashboardService.StoreKey);
        // K1, now first, is stored with Order 1.
        Assert.Equal(1, stored.Cards.Single(c => c.Key == keys[1]).Order);
        Assert.False(stored.Cards.Single(c => c.Key == keys[2]).IsEnabled);
        Assert.Equal(["Err_NotFound"], (await dashboard.MoveAsync("none", 1)).Errors);
    }

    [Fact]
    public async Task NumberPrefix_SavedAndUsed_FormatAndDuplicatesRefused()
    {
        using var host = await AdminAsync();
        var numbering = host.Get<INumberingService>();
        var year = DateTime.Today.Year;

        // C1 fails the format check.
        Assert.Equal(["Err_PrefixFormat"], (await numbering.SetPrefixAsync("clients", "C1")).Errors);
        // cs, ignoring case, is the CS prefix that the cases counter uses (see below), so it is
        // refused as a duplicate.
        Assert.Equal(["Err_PrefixDuplicate"], (await numbering.SetPrefixAsync("clients", "cs")).Errors);
        // staff is refused with Err_NotFound.
        Assert.Equal(["Err_NotFound"], (await numbering.SetPrefixAsync("staff", "ST")).Errors);
        // The value " cli " is trimmed and upper-cased, so CLI is stored.
        Assert.True((await numbering.SetPrefixAsync("clients", " cli ")).Success);

        // Numbers take the form prefix-year-four-digit count. A preview does not use up a number:
        // the preview and the first NextAsync both give 0001, and the second NextAsync gives 0002.
        Assert.Equal($"CLI-{year}-0001", await numbering.PreviewNextAsync("clients"));
        Assert.Equal($"CLI-{year}-0001", await numbering.NextAsync("clients"));
        Assert.Equal($"CLI-{year}-0002", await numbering.NextAsync("clients"));
        Assert.Equal($"CS-{year}-0001", await numbering.PreviewNextAsync("cases"));
        Assert.Equal("CLI", (await host.Get<ISettingsStore>().GetAsync<NumberingSettings>(NumberingService.StoreKey)).Prefixes["clients"]);
    }

    [Fact]
    public async Task Taxes_RatesAddedEditedDisabled_WithRangeAndLastRateRules()
    {
        using var host = await AdminAsync();
        var tax = host.Get<ITaxService>();

        // Taxes cannot be switched on while there is no rate.
        Assert.Equal(["Err_TaxNeedsRate"], (await tax.SetEnabledAsync(true)).Errors);
        // Both errors come back together. A percent of 0 is outside the range, just as 100.5 is
        // below.
        Assert.Equal(["Err_NameArRequired", "Err_TaxPercentRange"], (await tax.SaveRateAsync(new TaxRate { NameAr = " ", Percent = 0 })).Errors);
        Assert.Equal(["Err_TaxPercentRange"], (await tax.SaveRateAsync(new TaxRate { NameAr = "ضريبة", Percent = 100.5m })).Errors);
        var vat = (await tax.SaveRateAsync(new TaxRate { NameAr = "ضريبة", Percent = 5, IsDefault = true })).Value;
        Assert.Equal(["Err_DuplicateName"], (await tax.SaveRateAsync(new TaxRate { NameAr = "ضريبة", Percent = 10 })).Errors);
        var other = (await tax.SaveRateAsync(new TaxRate { NameAr = "أخرى", Percent = 10, IsDefault = true })).Value;
        // Saving with an existing Id edits that rate in place. Because IsDefault is not set here,
        // the re-saved rate is not marked as default.
        Assert.True((await tax.SaveRateAsync(new TaxRate { Id = vat.Id, NameAr = "ضريبة القيمة", Percent = 7.5m })).Success);
        Assert.True((await tax.SetEnabledAsync(true)).Success);

        Assert.True((await tax.SetRateActiveAsync(other.Id, false)).Success);
        // Once the other rate is off, vat is the only active rate, and deactivating it is refused
        // with Err_TaxLastRate.
        Assert.Equal(["Err_TaxLastRate"], (await tax.SetRateActiveAsync(vat.Id, false)).Errors);

        var stored = await tax.GetAsync();
        Assert.True(stored.Enabled);
        Assert.Equal(("ضريبة القيمة", 7.5m, true), (stored.Find(vat.Id)!.NameAr, stored.Find(vat.Id)!.Percent, stored.Find(vat.Id)!.IsActive));
        Assert.False(stored.Find(other.Id)!.IsActive);
        // vat was re-saved without IsDefault and the other default rate was deactivated, so no
        // default rate is left.
        Assert.Null(stored.DefaultRate);
    }

    [Fact]
    public async Task LookupItem_AddedEditedDisabledMoved_UsageReported()
    {
        using var host = await AdminAsync();
        var lookups = host.Get<ILookupService>();
        const string list = LookupKeys.JobTitles;

        // The double space inside the Arabic name collapses to one.
        var item = (await lookups.AddAsync(list, new LookupItemInput { NameAr = "مستشار  قانوني", NameEn = "Counsel" })).Value;
        Assert.Equal("مستشار قانوني", item.NameAr);
        // The duplicate check compares trimmed names, so the padded name clashes with the existing
        // one.
        Assert.Equal(["Err_DuplicateName"], (await lookups.AddAsync(list, new LookupItemInput { NameAr = " مستشار قانوني " })).Errors);
        // English names clash regardless of case: COUNSEL clashes with Counsel.
        Assert.Equal(["Err_DuplicateNameEn"], (await lookups.AddAsync(list, new LookupItemInput { NameAr = "آخر", NameEn = "COUNSEL" })).Errors);
        Assert.Equal(["Err_NameArRequired"], (await lookups.UpdateAsync(list, item.Id, new LookupItemInput { NameAr = "" })).Errors);
        Assert.True((await lookups.UpdateAsync(list, item.Id, new LookupItemInput { NameAr = "مستشار" })).Success);

        // A staff record that uses the title is counted in the first number of the usage. The
        // second number counts child items, as the next test shows.
        await host.Get<IRepository<StaffMember>>().AddAsync(new StaffMember { NameAr = "موظف", JobTitleId = item.Id });
        Assert.Equal(new LookupUsage(1, 0), await lookups.GetUsageAsync(list, item.Id));
        Assert.True((await lookups.SetActiveAsync(list, item.Id, false)).Success);
        // GetItemsAsync leaves inactive items out unless includeInactive is set.
        Assert.DoesNotContain(await lookups.GetItemsAsync(list), i => i.Id == item.Id);

        // After moving up by one, the item sits second from the end of the full list, inactive
        // items included.
        Assert.True((await lookups.MoveAsync(list, item.Id, -1)).Success);
        var ordered = await lookups.GetItemsAsync(list, includeInactive: true);
        Assert.Equal(item.Id, ordered[^2].Id);
        // The rename reached the lookup store itself.
        Assert.Equal("مستشار", (await host.Get<ILookupStore>().LoadAsync(list))!.Single(i => i.Id == item.Id).NameAr);
    }

    [Fact]
    public async Task LookupChildList_NeedsActiveParent_AndCountsChildren()
    {
        using var host = await AdminAsync();
        var lookups = host.Get<ILookupService>();
        // The new court gets the first court type as its parent and the first litigation degree as
        // its secondary parent.
        var court = (await lookups.AddAsync(LookupKeys.Courts, new LookupItemInput
        {
            NameAr = "محكمة",
            ParentId = (await lookups.GetItemsAsync(LookupKeys.CourtTypes))[0].Id,
            SecondaryParentId = (await lookups.GetItemsAsync(LookupKeys.LitigationDegrees))[0].Id,
        })).Value;

        // A circuit without a parent court is refused, and the error names the parent list.
        Assert.Equal(["Err_ParentRequired Courts"], (await lookups.AddAsync(LookupKeys.Circuits, new LookupItemInput { NameAr = "دائرة" })).Errors);
        var circuit = (await lookups.AddAsync(LookupKeys.Circuits, new LookupItemInput { NameAr = "دائرة", ParentId = court.Id })).Value;
        // One child circuit shows up as the second usage number of the court.
        Assert.Equal(new LookupUsage(0, 1), await lookups.GetUsageAsync(LookupKeys.Courts, court.Id));

        await lookups.SetActiveAsync(LookupKeys.Circuits, circuit.Id, false);
        await lookups.SetActiveAsync(LookupKeys.Courts, court.Id, false);
        // With its court disabled, a circuit can neither be re-enabled nor newly added under it.
        Assert.Equal(["Err_ParentDisabled"], (await lookups.SetActiveAsync(LookupKeys.Circuits, circuit.Id, true)).Errors);
        Assert.Equal(["Err_ParentDisabled"], (await lookups.AddAsync(LookupKeys.Circuits, new LookupItemInput { NameAr = "ثانية", ParentId = court.Id })).Errors);
    }

    [Fact]
    public async Task CustomField_DefinedWithOptions_DisabledMoved_TypeAndModuleLocked()
    {
        using var host = await AdminAsync();
        var fields = host.Get<ICustomFieldService>();
        CustomFieldOption Option(string text) => new() { TextAr = text };

        // A dropdown whose only option is blank counts as having no options.
        Assert.Equal(["Err_DropdownNeedsOptions"], (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "الفرع", FieldType = CustomFieldType.Dropdown, Options = [Option(" ")] })).Errors);
        // Options are compared after trimming, so "أ" and " أ " clash.
        Assert.Equal(["Err_DuplicateOption"], (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "الفرع", FieldType = CustomFieldType.Dropdown, Options = [Option("أ"), Option(" أ ")] })).Errors);
        Assert.Equal(["Err_ModuleNotSupported"], (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "nothing", LabelAr = "س" })).Errors);
        // The blank third option is dropped on save, leaving two.
        var branch = (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "الفرع", FieldType = CustomFieldType.Dropdown, Options = [Option("أ"), Option("ب"), Option("")] })).Value;
        Assert.Equal(2, branch.Options.Count);
        var note = (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "ملاحظة" })).Value;
        // The trailing space is trimmed, so the label clashes with the existing field of the same
        // module.
        Assert.Equal(["Err_DuplicateName"], (await fields.AddAsync(new CustomFieldDefinition { ModuleKey = "cases", LabelAr = "الفرع " })).Errors);

        var edit = branch.Clone();
        edit.FieldType = CustomFieldType.Text;
        edit.ModuleKey = "clients";
        // Changing both type and module reports both locks, type first.
        Assert.Equal(["Err_FieldTypeLocked", "Err_FieldModuleLocked"], (await fields.UpdateAsync(edit)).Errors);
        edit = branch.Clone();
        edit.Options.RemoveAt(1);
        // Removing an existing option is refused. Deactivating one, as below, is allowed.
        Assert.Equal(["Err_OptionRemoved"], (await fields.UpdateAsync(edit)).Errors);
        edit = branch.Clone();
        // One option is deactivated, a third is added and the field is made required. Together
        // with the two kept options, three are stored.
        edit.Options[1].IsActive = false;
        edit.Options.Add(Option("ج"));
        edit.IsRequired = true;
        Assert.True((await fields.UpdateAsync(edit)).Success);

        // Moving note up by one puts it before branch, with sort orders 1 and 2.
        Assert.True((await fields.MoveAsync(note.Id, -1)).Success);
        Assert.True((await fields.SetActiveAsync(branch.Id, false)).Success);
        // Only active fields are returned by default, so disabling branch leaves just note.
        Assert.Equal([note.Id], (await fields.GetDefinitionsAsync("cases")).Select(f => f.Id));
        var stored = (await host.Get<ISettingsStore>().GetAsync<CustomFieldsDocument>(CustomFieldService.StoreKey)).Fields;
        Assert.Equal((3, true, false), (stored.Single(f => f.Id == branch.Id).Options.Count, stored.Single(f => f.Id == branch.Id).IsRequired, stored.Single(f => f.Id == branch.Id).IsActive));
        Assert.Equal((1, 2), (stored.Single(f => f.Id == note.Id).SortOrder, stored.Single(f => f.Id == branch.Id).SortOrder));
    }

    [Fact]
    public async Task CustomFieldValues_Validated()
    {
        using var host = await AdminAsync();
        var fields = host.Get<ICustomFieldService>();
        CustomFieldDefinition Field(CustomFieldType type, string label, bool required = false) => new() { FieldType = type, LabelAr = label, IsRequired = required };
        var option = new CustomFieldOption { TextAr = "أ" };
        var text = Field(CustomFieldType.Text, "نص", required: true);
        var number = Field(CustomFieldType.Number, "رقم");
        var date = Field(CustomFieldType.Date, "تاريخ");
        var choice = Field(CustomFieldType.Dropdown, "خيار");
        choice.Options.Add(option);
        var flag = Field(CustomFieldType.Boolean, "علم", required: true);
        // The inactive field always gets "x", which is not a number, yet it never produces an
        // error.
        var off = Field(CustomFieldType.Number, "معطل");
        off.IsActive = false;
        IReadOnlyList<CustomFieldDefinition> all = [text, number, date, choice, flag, off];
        Dictionary<string, string?> Values(string? t, string? n, string? d, string? c) => new()
        {
            [text.Id.ToString()] = t, [number.Id.ToString()] = n, [date.Id.ToString()] = d,
            [choice.Id.ToString()] = c, [off.Id.ToString()] = "x",
        };

        // Valid values: a required text, a number with a group separator, an ISO date, and an
        // option given by its id. The flag field is required and has no value in the dictionary,
        // yet it raises no error.
        Assert.Empty(fields.ValidateValues(all, Values("قيمة", "1,250.5", "2026-03-01", option.Id.ToString())));
        // Null, empty and blank values pass for optional fields, and only the three listed
        // definitions are checked.
        Assert.Empty(fields.ValidateValues([number, date, choice], Values(null, "", " ", null)));
        // The errors come in field order, each key followed by the label. The date 01/03/2026 is
        // refused, and so is an id that is not one of the options.
        Assert.Equal(
            ["Err_FieldRequired نص", "Err_FieldNumber رقم", "Err_FieldDate تاريخ", "Err_FieldOption خيار"],
            fields.ValidateValues(all, Values(" ", "abc", "01/03/2026", Guid.NewGuid().ToString())));
        // The text limit is 500, and both the label and the limit follow the key.
        Assert.Equal(["Err_FieldTooLong نص 500"], fields.ValidateValues([text], Values(new string('x', 501), null, null, null)));
    }
}

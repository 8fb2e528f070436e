/*
 * Tests for the core entity rules that need no database: order money totals, lock-type inference,
 * commission, permission lookup, enum labels and warranty coverage. Each test builds plain
 * objects, calls one rule and asserts the worked figures.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;
using Dralarix.Core.Security;

namespace Dralarix.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void Order_totals_follow_labor_parts_discount_and_payments()
    {
        // Worked figures: 20000 labour plus 15000 parts less 5000 discount gives a Total of 30000.
        // With 10000 paid, Remaining is 20000, and Total less the 12000 shop cost gives a
        // NetProfit of 18000.
        var order = new DeviceOrder { LaborCost = 20000, PartsCost = 15000, Discount = 5000, ShopCost = 12000, Paid = 10000 };
        // Total, Remaining and NetProfit are asserted only after Recalculate has run.
        order.Recalculate();
        Assert.Equal(30000, order.Total);
        Assert.Equal(20000, order.Remaining);
        Assert.Equal(18000, order.NetProfit);

        // A paid amount of 30000, equal to Total, leaves Remaining at 0.
        order.ApplyPayments(30000);
        Assert.Equal(0, order.Remaining);
    }

    /// <summary>
    /// Dash-separated digits such as 1-5-9 should read as Pattern, while a repeated digit or a 0
    /// falls back to Password. A blank value clears the type to None, and an already chosen
    /// Password stays Password even for a pattern-like value.
    /// </summary>
    [Theory]
    [InlineData(DeviceLockType.None, "1-5-9", DeviceLockType.Pattern)]
    [InlineData(DeviceLockType.None, "1-1-2", DeviceLockType.Password)]
    [InlineData(DeviceLockType.None, "0-3", DeviceLockType.Password)]
    [InlineData(DeviceLockType.Password, "  ", DeviceLockType.None)]
    [InlineData(DeviceLockType.Password, "1-2-3", DeviceLockType.Password)]
    public void Lock_type_is_inferred_from_the_value(DeviceLockType type, string value, DeviceLockType expected)
        => Assert.Equal(expected, DeviceOrder.InferLockType(type, value));

    [Fact]
    public void Commission_is_a_percent_of_net_profit_or_a_fixed_amount()
    {
        // 10 percent of 18000 net profit is 1800, and a loss of -500 gives 0 rather than a
        // negative commission.
        var percent = new AppUser { CommissionType = CommissionType.Percentage, CommissionValue = 10 };
        Assert.Equal(1800, percent.CalculateCommission(18000));
        Assert.Equal(0, percent.CalculateCommission(-500));

        // A fixed amount is owed whatever the profit, even on a loss. A zero CommissionValue
        // yields 0 under the default commission type.
        var fixedAmount = new AppUser { CommissionType = CommissionType.FixedAmount, CommissionValue = 2500 };
        Assert.Equal(2500, fixedAmount.CalculateCommission(-500));
        Assert.Equal(0, new AppUser { CommissionValue = 0 }.CalculateCommission(18000));
    }

    [Fact]
    public void Permissions_are_read_through_the_catalogue_and_admin_has_all()
    {
        // Has takes a permission's property name. A set flag reads true, an unset or unknown name
        // reads false, and an empty name is expected to pass.
        var user = new AppUser { CanViewInventory = true };
        Assert.True(user.Has(nameof(AppUser.CanViewInventory)));
        Assert.False(user.Has(nameof(AppUser.CanManageUsers)));
        Assert.False(user.Has("NoSuchPermission"));
        Assert.True(user.Has(string.Empty));
        Assert.True(new AppUser { IsAdmin = true }.Has(nameof(AppUser.CanManageUsers)));

        var copy = new AppUser();
        // GrantAll on a source user followed by CopyPermissions must carry every catalogue entry
        // across, checked through each entry's Read. The last assert pins that delivering an order
        // requires the status-change permission.
        PermissionCatalog.CopyPermissions(new AppUser().GrantAll(), copy);
        Assert.All(PermissionCatalog.All, d => Assert.True(d.Read(copy)));
        Assert.Equal(nameof(AppUser.CanChangeStatus), PermissionCatalog.Find(nameof(AppUser.CanDeliverOrder))!.Requires);
    }

    [Fact]
    public void Every_labelled_enum_value_round_trips_through_its_label()
    {
        // For each value of the enum, ToLabel then FromLabel must give the value back, so two
        // values sharing one label would also fail here.
        void RoundTrip<T>() where T : struct, Enum
        {
            foreach (var value in Enum.GetValues<T>())
                Assert.Equal(value, EnumLabels.FromLabel<T>(value.ToLabel()));
        }
        RoundTrip<DeviceStatus>();
        RoundTrip<PaymentMethod>();
        RoundTrip<PaymentType>();
        RoundTrip<DeviceLockType>();
        RoundTrip<DevicePlatform>();
        RoundTrip<MovementType>();
        RoundTrip<AuditAction>();
        // Pins the Delivered label text, the same text the data tests read back from the status
        // column.
        Assert.Equal("تم التسليم للعميل", DeviceStatus.Delivered.ToLabel());
    }

    [Fact]
    public void Warranty_check_takes_the_longest_cover_and_counts_its_last_day()
    {
        var delivered = new DateTime(2026, 1, 1);
        var order = new DeviceOrder { DeliveredAt = delivered, WarrantyDays = 30 };
        // The order's own cover is 30 days, but this line's warranty text is expected to parse to
        // 180 days and the next line's to none, so the longest cover, 180, wins.
        order.Lines.Add(new DeviceOrderLine { Description = "شاشة", Quantity = 1, WarrantyText = "٦ أشهر" });
        order.Lines.Add(new DeviceOrderLine { Description = "بطارية", Quantity = 1, WarrantyText = "بدون" });

        var check = WarrantyCheck.For(order, delivered.AddDays(180));
        Assert.Equal(180, check.CoverageDays);
        Assert.True(check.IsValid);
        // Day 180 after delivery is still covered and day 181 is not, so the last day counts. An
        // order with no delivery date gives a null IsValid rather than false.
        Assert.False(WarrantyCheck.For(order, delivered.AddDays(181)).IsValid);
        Assert.Null(WarrantyCheck.For(new DeviceOrder(), delivered).IsValid);
    }
}

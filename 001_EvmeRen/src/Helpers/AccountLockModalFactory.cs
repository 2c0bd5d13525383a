/*
 * Builds the options for the modal shown when an account is banned or suspended, with localized
 * header, body and exit text and the contact line turned on. FromOutcome maps a verification
 * result: the Suspended state goes to Suspend with the outcome's end time, and every other state
 * goes to Ban. Neither path passes a reason. A blank reason is stored as null, presumably so the
 * modal can leave the reason out.
 */
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Views.Windows;
using System;

namespace EvmeRen.Helpers;

public static class AccountLockModalFactory
{
    public static GeneralInformationModalOptions Ban(string? reason) => new()
    {
        HeaderText       = LocalizationManager.Tr("Account Terminated"),
        BodyText         = LocalizationManager.Tr("This account has been permanently banned for violation of EvmeRen's terms and conditions."),
        ReasonText       = string.IsNullOrWhiteSpace(reason) ? null : reason,
        ContactLineEnabled = true,
        ExitButtonText   = LocalizationManager.Tr("Exit"),
    };

    public static GeneralInformationModalOptions Suspend(DateTime? untilUtc, string? reason) => new()
    {
        HeaderText       = LocalizationManager.Tr("Account Suspended"),
        BodyText         = BuildSuspendBody(untilUtc),
        ReasonText       = string.IsNullOrWhiteSpace(reason) ? null : reason,
        ContactLineEnabled = true,
        ExitButtonText   = LocalizationManager.Tr("Exit"),
    };

    public static GeneralInformationModalOptions FromOutcome(VerifyOutcome outcome)
        => outcome.State == ActivationState.Suspended
            ? Suspend(outcome.SuspendedUntilUtc, null)
            : Ban(null);

    private static string BuildSuspendBody(DateTime? untilUtc)
    {
        if (untilUtc.HasValue)
        {
            // ToUniversalTime leaves a Utc value as it is and treats Local or Unspecified values
            // as local time.
            DateTime utc    = untilUtc.Value.ToUniversalTime();
            TimeSpan remain = utc - DateTime.UtcNow;
            // At least a day left is shown as a rounded-up day count, so 2.3 days reads "3
            // day(s)". Less than a day, or an end already past, shows the end moment converted
            // back to local time.
            if (remain.TotalDays >= 1)
            {
                int days = (int)Math.Ceiling(remain.TotalDays);
                return string.Format(
                    LocalizationManager.Tr("Your account has been temporarily suspended for {0} day(s) for violation of EvmeRen's terms and conditions. Access will be restored automatically when the suspension ends."),
                    days);
            }

            return string.Format(
                LocalizationManager.Tr("Your account has been temporarily suspended until {0} for violation of EvmeRen's terms and conditions. Access will be restored automatically when the suspension ends."),
                DateDisplayHelper.DateTime(utc.ToLocalTime()));
        }

        // No end time means the body gives no duration.
        return LocalizationManager.Tr("Your account has been temporarily suspended for violation of EvmeRen's terms and conditions.");
    }
}

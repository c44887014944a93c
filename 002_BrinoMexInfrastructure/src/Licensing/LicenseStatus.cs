/*
 * Plain enums with default numbering, so zero, the default value, means Trial, None and None.
 */
namespace BrinoMex.Infrastructure.Licensing;

public enum LicenseStatus
{
    Trial, TrialEnded, Valid, Expiring, Lifetime, Grace, Expired, ClockBack, Tampered
}

public enum ActivateError { None, Empty, OtherProduct, Invalid, WrongMachine, SaveFailed }

public enum KeyProblem { None, Invalid, WrongMachine, NotStarted }

/*
 * Turns a numeric drive fault code into its English name, likely causes and corrective actions. A
 * fixed table, built once when the class is first used, holds one definition per supported code,
 * and each definition comes from the Create helper. Callers look codes up through TryGet and never
 * see the table itself. Codes missing from the table, such as 22, 24, 25 or anything below 1 or
 * above 71, have no definition, so callers must handle a failed lookup.
 */
using System.Collections.Generic;

namespace Inverter.UI.Services.Faults;

/// <summary>
/// Static and stateless apart from the read-only table, so lookups need no locking and may run from
/// any thread once type initialization has finished.
/// </summary>
internal static class FaultCodeEnglishCatalog
{
    /// <summary>
    /// Keyed by the raw fault code as a long. Each entry repeats its code twice, once as the key
    /// and once as the first argument to Create, and nothing checks that the two agree, so edit
    /// both together. The initializer uses indexer assignment, so a repeated key overwrites the
    /// earlier entry without an error. The keys are sparse: numbering jumps from 21 to 23, 26, 35,
    /// 37 and so on, and lookups for the gaps fail instead of falling back to a nearby code. Some
    /// texts refer to parameter codes such as P7-61 or A4-00, which are kept verbatim from the
    /// drive's parameter naming.
    /// </summary>
    private static readonly IReadOnlyDictionary<long, FaultCodeDefinition> Definitions =
        new Dictionary<long, FaultCodeDefinition>
        {
            [1] = Create(1, "Acceleration Overcurrent", "Drive output ground fault or short circuit; motor autotuning not performed in vector control; acceleration time is too short; torque boost or V/F curve is unsuitable; supply voltage is low; a rotating motor was started; the load changed suddenly; or the drive capacity is too small.", "Remove output wiring faults; perform motor autotuning; increase the acceleration time; adjust torque boost or the V/F curve; restore the supply voltage; use speed tracking or wait for the motor to stop; remove sudden load changes; or use a higher-capacity drive."),
            [2] = Create(2, "Deceleration Overcurrent", "Drive output ground fault or short circuit; motor autotuning not performed in vector control; deceleration time is too short; supply voltage is low; the load changed suddenly; or no braking unit and resistor are installed.", "Remove output wiring faults; perform motor autotuning; increase the deceleration time; restore the supply voltage; remove sudden load changes; or install a braking unit and resistor."),
            [3] = Create(3, "Constant-Speed Overcurrent", "Drive output ground fault or short circuit; motor autotuning not performed in vector control; supply voltage is low; the load changed suddenly; or the drive capacity is too small.", "Remove output wiring faults; perform motor autotuning; restore the supply voltage; remove sudden load changes; or use a higher-capacity drive."),
            [4] = Create(4, "Acceleration Overvoltage", "The input voltage is too high; an external force is driving the motor; the acceleration time is too short; or no braking unit and resistor are installed.", "Restore the input voltage; remove the external driving force or install a braking resistor; increase the acceleration time; or install a braking unit and resistor."),
            [5] = Create(5, "Deceleration Overvoltage", "The input voltage is too high; an external force is driving the motor; the deceleration time is too short; or no braking unit and resistor are installed.", "Restore the input voltage; remove the external driving force or install a braking resistor; increase the deceleration time; or install a braking unit and resistor."),
            [6] = Create(6, "Constant-Speed Overvoltage", "The input voltage is too high, or an external force is driving the motor during operation.", "Restore the input voltage, and remove the external driving force or install a braking resistor."),
            [7] = Create(7, "Precharge Resistor Overload", "The supply voltage is unstable, or the main control board is abnormal.", "Restore the supply voltage. Contact technical support if the fault persists."),
            [8] = Create(8, "Undervoltage", "Momentary power loss; input voltage outside the specified range; abnormal DC bus voltage; abnormal rectifier bridge or precharge resistor; drive board fault; or control board fault.", "Reset the fault and restore the input voltage. Contact technical support if the fault persists."),
            [9] = Create(9, "Drive Overload", "The load is too heavy, the motor is stalled, or the drive capacity is too small.", "Reduce the load and inspect the motor and mechanical system, or use a higher-capacity drive."),
            [10] = Create(10, "Motor Overload", "Motor protection parameters are incorrect; the load is too heavy; the motor is stalled; or the drive capacity is too small.", "Set the motor protection parameters correctly; reduce the load and inspect the motor and mechanical system; or use a higher-capacity drive."),
            [11] = Create(11, "Input Phase Loss", "The three-phase input supply, drive board, surge protection board, or main control board is abnormal.", "Inspect the external power wiring. Contact technical support if the fault persists."),
            [12] = Create(12, "Output Phase Loss", "The wiring between the drive and motor is abnormal; the three-phase output is unbalanced; the drive board is abnormal; or the power module is abnormal.", "Inspect the output wiring and motor windings. Contact technical support if the fault persists."),
            [13] = Create(13, "Heatsink/Module Overtemperature", "Ambient temperature is too high; the air duct is blocked; the fan is damaged; the module temperature sensor is damaged; or the inverter module is damaged.", "Reduce ambient temperature; clean the air duct; replace the fan or temperature sensor; or replace the inverter module."),
            [14] = Create(14, "Contactor Fault", "The drive board, power supply board, or contactor is abnormal.", "Replace the drive or power supply board, or replace the contactor."),
            [15] = Create(15, "Current Detection Fault", "The Hall current sensor or drive board is abnormal.", "Replace the Hall sensor or drive board."),
            [16] = Create(16, "Motor Autotuning Fault", "Motor parameters do not match the nameplate, or motor autotuning timed out.", "Set the motor parameters according to the nameplate and inspect the wiring between the drive and motor."),
            [17] = Create(17, "Encoder Fault", "The encoder type is incorrect; encoder wiring is incorrect; the encoder is damaged; the PG card is abnormal; or external interference is present.", "Set the encoder type correctly; inspect the wiring; replace the encoder or PG card; and route the encoder cable separately with proper shielding."),
            [18] = Create(18, "Motor Ground Short Circuit", "The motor or motor cable is shorted to ground.", "Replace the motor cable or motor."),
            [19] = Create(19, "Load Loss", "The drive running current is below the threshold set by P7-61.", "Check whether the load is disconnected and verify that P7-61 and P7-62 match the actual operating conditions."),
            [20] = Create(20, "Cycle-by-Cycle Current Limit Fault", "The load is too heavy, the motor is stalled, or the drive capacity is too small.", "Reduce the load and inspect the motor and mechanical system, or use a higher-capacity drive."),
            [21] = Create(21, "Pole Position Detection Failed", "The configured motor parameters differ significantly from the actual motor.", "Verify the motor parameters, especially whether the rated motor current is set too low."),
            [23] = Create(23, "Braking Resistor Short Circuit", "The output current is too high.", "Increase the acceleration and deceleration times, or reduce the load."),
            [26] = Create(26, "SVC Stall Fault", "The load is too heavy, or the torque limit in P6-11 is too low.", "Reduce the load or increase the torque limit."),
            [35] = Create(35, "Synchronous Motor Not Tuned", "The drive was started with a synchronous motor before motor autotuning was completed.", "Perform synchronous-motor autotuning, or set P1-24 to 1 to disable this alarm when appropriate."),
            [37] = Create(37, "Encoder Battery Undervoltage", "The encoder battery voltage is below 2.7 V.", "Replace the encoder backup battery."),
            [43] = Create(43, "External Fault", "An external fault signal was received through a multifunction X input or a virtual Y input.", "Remove the external fault condition and reset operation."),
            [44] = Create(44, "Communication Timeout", "The host controller is not operating correctly; the communication cable is abnormal; or the P9 communication parameters are incorrect.", "Check the host program and communication cable, and configure the communication parameters correctly."),
            [45] = Create(45, "EEPROM Read/Write Fault", "The EEPROM device is damaged.", "Replace the main control board."),
            [46] = Create(46, "Running Time Reached", "The accumulated running time has reached the configured limit.", "Use parameter initialization to clear the accumulated record."),
            [47] = Create(47, "Power-On Time Reached", "The accumulated power-on time has reached the configured limit.", "Use parameter initialization to clear the accumulated record."),
            [48] = Create(48, "User-Defined Fault 1", "A user-defined fault 1 signal was received through a multifunction X input or virtual I/O.", "Remove the fault condition and reset operation."),
            [49] = Create(49, "User-Defined Fault 2", "A user-defined fault 2 signal was received through a multifunction X input or virtual I/O.", "Remove the fault condition and reset operation."),
            [50] = Create(50, "PID Feedback Loss During Operation", "The PID feedback is below the value configured in PA-27.", "Check the PID feedback signal or set PA-27 to an appropriate value."),
            [51] = Create(51, "Motor Switched During Operation", "The active motor selection was changed through a terminal while the drive was running.", "Stop the drive before switching motors."),
            [52] = Create(52, "Excessive Speed Deviation", "Encoder parameters are incorrect; the motor is stalled; or the UVW wiring is incorrect.", "Set the encoder parameters correctly, inspect the mechanical system, and check the wiring between the drive and motor."),
            [53] = Create(53, "Motor Overspeed", "Encoder parameters are incorrect; motor autotuning was not performed; or P7-63 and P7-64 are unsuitable.", "Set the encoder parameters correctly, perform motor autotuning, and configure the overspeed detection parameters appropriately."),
            [54] = Create(54, "Motor Overtemperature", "The temperature sensor wiring is loose, or the motor temperature is too high.", "Inspect the temperature sensor wiring, reduce the carrier frequency, or improve motor cooling."),
            [56] = Create(56, "Power-On Lock Timer 1 Reached", "The password-controlled power-on time in A4-00 through A4-03 has elapsed, or the first timed-lock period in A4-04 through A4-06 has completed.", "Enter the verification password in A4-00, or correctly configure the password for the first timed-lock period."),
            [57] = Create(57, "Power-On Lock Timer 2 Reached", "The second timed-lock period in A4-07 through A4-09 has completed.", "Correctly configure the password for the second timed-lock period."),
            [58] = Create(58, "Power-On Lock Timer 3 Reached", "The third timed-lock period in A4-10 through A4-12 has completed.", "Correctly configure the password for the third timed-lock period."),
            [63] = Create(63, "Spindle Orientation Signal Disconnected", "The spindle-orientation X-terminal signal is disconnected while A6-20 is set to 2.", "Restore the spindle-orientation signal and reset operation."),
            [70] = Create(70, "PID Signal Disconnection", "The AI terminal input is above PA-32 or at/below PA-33.", "Inspect the AI terminal wiring, stabilize the analog voltage/current signal, and adjust the PID parameters appropriately."),
            [71] = Create(71, "STO Input Mismatch", "The input states of terminals X3 and X4 do not match.", "If STO is unused, set P2-85 to 0. If STO is used, ensure X3 and X4 receive the signal simultaneously."),
        };

    /// <summary>
    /// Returns true and the stored definition when the code is in the table. Otherwise it returns
    /// false and leaves definition at its default value, which callers must not use. The lookup is
    /// an exact match on the long value, so 1 and 01 are the same key, while 0, negative codes and
    /// unlisted codes all fail.
    /// </summary>
    public static bool TryGet(long code, out FaultCodeDefinition definition) =>
        Definitions.TryGetValue(code, out definition);

    /// <summary>
    /// Builds a definition and derives its display code from the number with a minimum two-digit,
    /// zero-padded format. For example, code 7 becomes "Err07" and code 71 becomes "Err71", and a
    /// three-digit code such as 100 would keep all three digits as "Err100". The name, reason and
    /// solution strings are passed through unchanged, so the catalog texts above are exactly what
    /// callers display.
    /// </summary>
    private static FaultCodeDefinition Create(
        long code,
        string name,
        string reason,
        string solution) => new(code, $"Err{code:00}", name, reason, solution);
}

/*
 * Calibration types, view tabs and set kinds; CalSet stores types and set kinds as Int32 values,
 * so reordering their members changes what saved files mean.
 */
namespace CalroVex.MercuryCommonCalibrationService.Enums
{
    public enum CalibrationTypes
    {
        CellConstant,
        Temperature,
        Baseline,
        HeatCapacity
    }

    public enum SelectedCalibrationTab
    {
        Overview,
        MolecularSpectroscopy,
        DmaMeasurement,
        ThermalMeasurement,
        ThermalComposite
    }

    public enum CalSetType
    {
        DefaultSet,
        UserSet
    }
}

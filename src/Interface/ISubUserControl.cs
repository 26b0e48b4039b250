using System;
using System.Collections.Generic;
using System.Threading;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Response;

namespace RaceAbsViewMvvm.Interface
{
    /// <summary>
    /// A control that shows one parameter, sensor or group of a page: the page hands it the
    /// unit's values and converters, and it raises <see cref="WriteParameterFromUser"/> when the
    /// user changes its value.
    /// </summary>
    public interface ISubUserControl
    {
        /// <summary>The user entered a new value that is to be written to the unit.</summary>
        event EventHandler WriteParameterFromUser;

        /// <summary>The lowest user level that may change the value.</summary>
        UserLevel GetAccessLevel { get; }

        /// <summary>The parameter name, which is also the key of the page's dictionaries.</summary>
        string GetParameterName { get; }

        /// <summary>The parameter with its current value, for the meta data dump.</summary>
        Parameter GetParameterObject { get; }

        /// <summary>The value as shown.</summary>
        string GetParameterValue { get; }

        /// <summary>The name shown to the user.</summary>
        string GetCaption { get; }

        /// <summary>The value in the invariant culture, as the DCM export writes it.</summary>
        string GetParameterCultureInvariantValue { get; }

        /// <summary>False when the unit's version does not support the parameter.</summary>
        bool VersionAllowed { get; }

        void UpdateConverter(IAbsConverter converter);

        void UpdateSubSubControls(MemoryObj obj, CancellationToken token);

        void UpdateValue(ref ArraySegment<byte> dataSegment);

        void UpdateValue(List<MemoryObj> uplist);

        void SetEnable(bool status);

        bool IsValueValid(string val);

        void UpdateValueString(string value);

        /// <summary>Shows whether the last write of the value succeeded.</summary>
        void WriteResult(bool result);

        /// <summary>The DCM block type of the value, e.g. FESTWERT.</summary>
        string GetCustomControlType();

        void UpdateOfflineValueString(string value, MemoryObj obj);

        /// <summary>Takes back the marks of changed and written values.</summary>
        void ResetProperties();

        void ClearDiagInfo();

        void ShowDisabledAppearance(bool disable);

        void SetVersionEnabled(bool versionEnabled);

        /// <summary>The nearest value the control accepts in place of <paramref name="val"/>.</summary>
        string GetValidValue(string val);
    }
}

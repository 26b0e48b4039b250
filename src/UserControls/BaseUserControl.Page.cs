using System;
using System.Collections.Generic;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// What a page tells the base about itself: its names, its memory objects and how a value the
    /// user entered is written.
    /// </summary>
    public partial class BaseUserControl
    {
        /// <summary>
        /// The page's name in exports: the element name of its parameters and the caption of its
        /// messages.
        /// </summary>
        public virtual string GetNewName
        {
            get { return _fileNameWithoutExt; }
        }

        /// <summary>The namespace of the page's parameters, for the meta data and the whole block.</summary>
        public virtual string GetNameSpace
        {
            get { return _fileNameWithoutExt; }
        }

        /// <summary>The whole block of the page's parameters as last read; null until it was read.</summary>
        public virtual MemoryObj GetWholeWriteObj
        {
            get { return null; }
        }

        /// <summary>The page's memory objects by parameter name; a page without them has an empty one.</summary>
        public virtual Dictionary<string, MemoryObj> GetMemoryObjDictionary
        {
            get { return new Dictionary<string, MemoryObj>(); }
        }

        /// <summary>
        /// Writes the value a control's user entered: the control's memory object gets the value
        /// and goes to the unit within the page's whole block.
        /// </summary>
        protected virtual void SubControl_WriteParameterFromUser(object sender, EventArgs e)
        {
            var control = sender as ISubUserControl;
            if (control != null && GetMemoryObjDictionary.ContainsKey(control.GetParameterName))
            {
                MemoryObj memObj = GetMemoryObjDictionary[control.GetParameterName];
                memObj.ValueStr = control.GetParameterValue;
                _access.WriteParameter(new[] { memObj }, GetWholeWriteObj, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName,
                    Environment.UserName, TokenSrc(), _access.GetConnectedProtocolFacade().WriteSessionType, true);
            }
        }
    }
}

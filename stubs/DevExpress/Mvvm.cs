// Part of the stand-in for the DevExpress WPF suite: the view-model attribute and factory.
using System;
using System.Linq.Expressions;

namespace DevExpress.Mvvm.DataAnnotations
{
    /// <summary>
    /// Marks a class as a view model that is created through <see cref="POCO.ViewModelSource"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class POCOViewModelAttribute : Attribute
    {
    }
}

namespace DevExpress.Mvvm.POCO
{
    /// <summary>
    /// Creates view models from a factory expression.
    /// </summary>
    public static class ViewModelSource
    {
        /// <summary>
        /// Compiles the factory expression and returns the object it makes.
        /// </summary>
        public static T Create<T>(Expression<Func<T>> factory)
        {
            return factory.Compile()();
        }
    }
}

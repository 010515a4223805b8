/*
 * Declares an interface of two parameterless void methods, OnEnter and OnLeave, which each
 * implementing type must provide.
 */
using PelbeTro.Project.Design.Animation;
using PelbeTro.Colors;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using PelbeTro.Comic.Modules;
using PelbeTro.Comic.Modules.Edition;
using PelbeTro.Project;
using PelbeTro.Project.Design;
using PelbeTro.Design;

namespace PelbeTro.Comic
{
    public interface IComicModule
    {
        void OnEnter();
        void OnLeave();
    }
}

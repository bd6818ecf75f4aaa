using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Shell.Presentation
{
    /// <summary>
    /// Lookups over the WPF visual and logical trees. Every search recurses, so tree depth bounds
    /// stack use.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class UIHelper
    {
        /// <summary>
        /// Finds a parent of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the queried item.</param>
        /// <param name="targetName">The name of the parent to look search for.</param>
        /// <returns>The first parent item that matches the submitted type parameter and targetName string.
        /// If not matching item can be found, a null reference is being returned.</returns>
        public static T FindNamedVisualParent<T>(DependencyObject child, string targetName)
        where T : DependencyObject
        {
            // A null or empty name returns null at once instead of matching unnamed elements.
            if (string.IsNullOrEmpty(targetName))
                return null;
            
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            
            FrameworkElement element = parentObject as FrameworkElement;
            // Name is defined on FrameworkElement, so a T that is not a FrameworkElement never
            // matches and the walk continues past it.
            T parent = parentObject as T;
            //check if the parent matches the type and name given in the parameters
            if (parent != null && element != null && element.Name == targetName)
                return parent;
            else
                return FindNamedVisualParent<T>(parentObject, targetName);
        }
        
        /// <summary>
        /// Finds a parent of a given item on the visual tree only using the type parameter.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="child">A direct or indirect child of the queried item.</param>
        public static T FindVisualParent<T>(DependencyObject child)
        where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindVisualParent<T>(parentObject);
        }
        
        /// <summary>
        /// Finds a root element of a given item on the visual tree.
        /// </summary>
        /// <param name="child">A direct or indirect child of the queried item.</param>
        /// <returns>The first parent item, that does not have a parent.</returns>
        public static DependencyObject FindVisualRoot(DependencyObject child)
        {
             DependencyObject parentObject = VisualTreeHelper.GetParent(child);
             // An element with no visual parent is its own root.
             if (parentObject == null)
                 return child;
             else
                 return FindVisualRoot(parentObject);
        }
        
        /// <summary>
        /// Depth-first search. Each child is tested before its subtree, and the first T whose Name
        /// equals targetName is returned. Returns null when nothing matches.
        /// </summary>
        public static T FindNamedVisualChild<T>(DependencyObject parent, string targetName)
        where T : DependencyObject
        {
            if (parent == null) return null;
            
            DependencyObject result = null;
            
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                result = VisualTreeHelper.GetChild(parent, i);
                if (result != null && result is T)
                {
                    // A T child with a different name is still searched below.
                    FrameworkElement element = result as FrameworkElement;
                    if (element != null && element.Name == targetName)
                    {
                        break;
                    }
                }
                
                if (result != null)
                {
                    result = FindNamedVisualChild<T>(result, targetName);
                    
                    if (result != null)
                    {
                        FrameworkElement element = result as FrameworkElement;
                        if (element != null && element.Name == targetName)
                        {
                            break;
                        }
                    }
                }
            }
            
            return result as T;
        }
        
        /// <summary>
        /// Finds a child of a given item on the visual tree.
        /// </summary>
        /// <param name="parent">A direct parent of the queried child.</param>
        /// <returns>The first child item that matches the submitted type parameter.
        /// If not matching item can be found, a null reference is being returned.</returns>
        public static T FindVisualChild<T>(DependencyObject parent)
        where T : DependencyObject
        {
            if (parent == null) return null;
            
            DependencyObject result = null;
            
            // Depth-first pre-order search. A child is tested before its descendants, and earlier
            // siblings before later ones, so the first T in that order is returned.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                result = VisualTreeHelper.GetChild(parent, i);
                if(result != null && result is T) break;
                
                if (result != null)
                {
                    result = FindVisualChild<T>(result);
                    if (result != null && result is T)
                        break;
                }
            }
            
            return result as T;
        }
        
        /// <summary>
        /// Finds a children of a given item on the visual tree.
        /// </summary>
        /// <typeparam name="T">The type of the queried item.</typeparam>
        /// <param name="parent">A direct or indirect parent of the queried item.</param>
        /// <returns>IEnumerable of the first children items that matches the submitted type parameter.
        /// If not matching item can be found, an empty sequence is being returned.</returns>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    // The search only descends into children that are not T, so only outermost
                    // matches are returned. For example, when searching for Control, a TextBox
                    // inside a UserControl is skipped because the UserControl already matched.
                    var item = child as T;
                    if (item != null)
                    {
                        yield return item;
                    }
                    else
                    {
                        foreach (var item2 in FindVisualChildren<T>(child))
                        {
                            yield return item2;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// GetHashCode returns different value for same FrameworkElement, i.e. on two different
        /// synchronuous reruns of our program. But it returns same value for same property of
        /// of program (content/style of the element etc). We can thus use this getHashCode
        /// method to find specific control on visual tree.
        /// </summary>
        /// <param name="parent">A direct parent of the queried child.</param>
        /// <returns>The first child item that matches the submitted type parameter and HashCode.
        /// If not matching item can be found, a null reference is being returned.</returns>
        public static T FindVisualChildrenByHashCode<T>(DependencyObject parent,
        int hashCode) where T : DependencyObject {

            if (parent == null) return null;
            
            DependencyObject result = null;
            
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                result = VisualTreeHelper.GetChild(parent, i);
                if (result != null && result is T)
                {
                    FrameworkElement element = result as FrameworkElement;
                    // Matching uses the element's GetHashCode, so the value must come from an
                    // element in this same run. If two elements share a hash, the first in
                    // depth-first order is returned.
                    if (element != null && element.GetHashCode() == hashCode)
                    {
                        break;
                    }
                }
                
                if (result != null)
                {
                    result = FindVisualChildrenByHashCode<T>(result, hashCode);
                    
                    if (result != null)
                    {
                        FrameworkElement element = result as FrameworkElement;
                        if (element != null && element.GetHashCode() == hashCode)
                        {
                            break;
                        }
                    }
                }
            }
            return result as T;
        }
        
        /// <summary>
        /// Analyzes the logical tree in order to find elements of a given 
        /// type below the <paramref name="parent"/> item, descending only
        /// through elements of that type.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the queried items.
        /// </typeparam>
        /// <param name="parent">
        /// A direct parent of the queried item.
        /// </param>
        public static IEnumerable<T> FindLogicalChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent != null)
            {
                // GetChildren can yield content that is not a DependencyObject, such as strings,
                // and the as-cast drops it.
                foreach (var child in LogicalTreeHelper.GetChildren(parent))
                {
                    var item = child as T;
                    // A child that is not T is skipped together with everything beneath it.
                    if (item != null)
                    {
                        yield return item;
                        foreach (var _item in FindLogicalChildren<T>(item))
                        {
                            yield return _item;
                        }
                    }
                }
            }
        }        

        /// <summary>
        /// Looks up the visual tree for controls having Validation Error
        /// </summary>
        /// <param name="parent"></param>
        /// <returns>the childs view model everytime the child has a validation error</returns>
        public static IEnumerable<object> GetChildsWithValidationErrors(DependencyObject parent)
        {
            // FindVisualChildren stops at the first Control on each path, so a Control nested
            // inside another Control is never checked. Yields one DataContext, possibly null, per
            // control with an error.
            return FindVisualChildren<Control>(parent)
                   .Where(Validation.GetHasError)
                   .Select(x => x.DataContext);
        }

        /// <summary>
        /// Type safe way of setting a DependencyProperty value using the CLR wrapper.
        /// Ment as alternative to using Reflection to do the same.
        /// </summary>
        public static void TrySetDependencyProperty(object control, string property, object value)
        {
            // The property is looked up by name on the runtime type. An unknown name sets nothing
            // and raises no error, and a null control throws at GetType.
            DependencyPropertyDescriptor descriptor =
                DependencyPropertyDescriptor.FromName(property, control.GetType(), control.GetType());
            if (descriptor != null)
            {
                descriptor.SetValue(control, value);
            }
        }

        /// <summary>
        /// Type safe way of getting a DependencyProperty value using the CLR wrapper.
        /// Returns default value if propert does not exist.
        /// </summary>
        public static T TryGetDependencyProperty<T>(object control, string property)
        {
            DependencyPropertyDescriptor descriptor =
                DependencyPropertyDescriptor.FromName(property, control.GetType(), control.GetType());
            if (descriptor == null) return default(T);

            // A stored value that is not a T throws InvalidCastException here.
            return (T)descriptor.GetValue(control);
        }

        /// <summary>
        /// Walks up the visual tree to find a ancestral control
        /// </summary>
        /// <param name="child">The element to start from.</param>
        /// <param name="ancestorLevel">
        /// If negative, visual tree will be ascended until either the specified parent is found, or until the root element is reached.
        /// If 1, only the 1st level up will be looked into, if 2 up to the 2nd level etc...
        /// </param>
        /// <returns></returns>
        public static T FindParent<T>(DependencyObject child, int ancestorLevel = -1) where T : class
        {
            object parent = null;

            DependencyObject nextCtrl = LogicalTreeHelper.GetParent(child);
            DependencyObject nextVisualCtrl = VisualTreeHelper.GetParent(child);

            // If Specific ancestor level was requested and we are at 0.
            if (ancestorLevel == 0) return null;
            // Only decrement ancestor level if it is > 0. Not if it is < 0.
            if (ancestorLevel > 0) ancestorLevel--;
            // Example: ancestorLevel 2 checks the direct parents here, then the recursive call
            // runs with 1 and checks the grandparents, and its own call with 0 returns null. A
            // negative level never changes, so the walk goes to the root.
            var nextLevel = ancestorLevel;
            var nextVisualLevel = ancestorLevel;

            if (nextCtrl != null || nextVisualCtrl != null)
            {
                // This is an exact type match, so a subclass of T is not found. The logical parent
                // is tested before the visual one.
                if (nextCtrl != null && nextCtrl.GetType() == typeof(T))
                {
                    parent = nextCtrl;
                }
                else if (nextVisualCtrl != null && nextVisualCtrl.GetType() == typeof(T))
                {
                    parent = nextVisualCtrl;
                }
                else
                {
                    // The visual chain is searched first and the logical chain only if that found
                    // nothing, so the result is not always the nearest matching ancestor.
                    if (nextVisualCtrl != null) parent = FindParent<T>(nextVisualCtrl, nextVisualLevel);
                    if (parent == null && nextCtrl != null) parent = FindParent<T>(nextCtrl, nextLevel);
                }
            }
            return parent as T;
        }
    }
}

/*
 * Attached bool property that, while true on a loaded FrameworkElement, pulses its opacity from 1
 * to 0.4 and back forever, 0.8 s each way with sine easing. Changed subscribes to Loaded and
 * Unloaded, and Update clears any running animation before starting a new one. Unloading clears
 * the animation, so reloading starts it again.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace RenneRex.Desktop;

public static class SavingTimePulse
{
    public static readonly DependencyProperty IsActiveProperty=DependencyProperty.RegisterAttached("IsActive",typeof(bool),typeof(SavingTimePulse),new PropertyMetadata(false,Changed));
    public static bool GetIsActive(DependencyObject target)=>(bool)target.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject target,bool value)=>target.SetValue(IsActiveProperty,value);
    static void Changed(DependencyObject target,DependencyPropertyChangedEventArgs e)
    {
        if(target is not FrameworkElement element)return;
        // Removing the handlers first keeps at most one subscription of each across repeated
        // toggles.
        element.Loaded-= ElementLoaded; element.Unloaded-= ElementUnloaded;
        if((bool)e.NewValue){element.Loaded+= ElementLoaded; element.Unloaded+= ElementUnloaded;}
        Update(element);
    }
    static void ElementLoaded(object sender,RoutedEventArgs e)=>Update((FrameworkElement)sender);
    static void ElementUnloaded(object sender,RoutedEventArgs e)=>((FrameworkElement)sender).BeginAnimation(UIElement.OpacityProperty,null);
    static void Update(FrameworkElement element)
    {
        // Passing null removes the animation, so opacity returns to its base value.
        element.BeginAnimation(UIElement.OpacityProperty,null);
        if(!GetIsActive(element)||!element.IsLoaded)return;
        element.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,.4,TimeSpan.FromSeconds(.8)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase{EasingMode=EasingMode.EaseInOut}});
    }
}

// Stand-in for the SDM host's UI foundation: the base of its themed views.
using System.Windows.Controls;

namespace SDM.UI.Foundation;

public class ThemedUserControl : UserControl;

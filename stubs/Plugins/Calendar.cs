// Stand-in for the Xamarin.Plugin.Calendar package: calendar view with its events per day.
using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Plugin.Calendar.Models;

namespace Xamarin.Plugin.Calendar.Models
{
    public class EventCollection : Dictionary<DateTime, ICollection> { }
}

namespace Xamarin.Plugin.Calendar.Controls
{
    public class Calendar : ContentView
    {
        private EventCollection events;
        public EventCollection Events { get => events; set { events = value; OnPropertyChanged(); } }
    }
}

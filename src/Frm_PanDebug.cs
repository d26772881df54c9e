/*
 * Debug window with four read-only text boxes that callers append to through update_1 to update_4;
 * Init and the Clear button reset all four boxes to the same starting text.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Controls;

namespace NORRELIX
{
    public partial class Frm_PanDebug : Window
    {
        public Frm_PanDebug()
        {
            InitializeComponent();
        }
        public void Init()
        {
            TB_dbg_1.Text =  it.rr.h();
            TB_dbg_2.Text =  it.rr.h();
            TB_dbg_3.Text =  it.rr.h();
            TB_dbg_4.Text =  it.rr.h();
        }

        public void update_1(string value)
        {
            // The pool work item only posts the append back to the window's dispatcher with
            // BeginInvoke, so the caller never blocks and the TextBox is touched only on the UI
            // thread. Pool items run in no fixed order, so quick successive calls may append out
            // of order.
            ThreadPool.QueueUserWorkItem(state =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Each value gets it.rr.Cz() appended after it.
                    TB_dbg_1.Text += value + $"{it.rr.Cz()}";
                }));
            });

        }
        public void update_2(string value)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TB_dbg_2.Text += value + $"{it.rr.Cz()}";
                }));
            });
        }
        public void update_3(string value)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TB_dbg_3.Text += value + $"{it.rr.Cz()}";
                }));
            });

        }
        public void update_4(string value)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TB_dbg_4.Text += value + $"{it.rr.Cz()}";
                }));
            });

        }
        private void BTN_clear(object sender, RoutedEventArgs e)
        {
            TB_dbg_1.Text = it.rr.h();
            TB_dbg_2.Text = it.rr.h();
            TB_dbg_3.Text = it.rr.h();
            TB_dbg_4.Text = it.rr.h();
        }
    }
}

/*
 * A debug window with four text boxes that act as separate logs. Init and the clear button reset
 * each box to the value of qr.b(). Each update_N method appends its value plus qr.ar() to box N,
 * and the append itself always runs on the window's dispatcher thread.
 */
using ia;
using System;
using System.Windows;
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
		TB_dbg_1.Text = qr.b();
		TB_dbg_2.Text = qr.b();
		TB_dbg_3.Text = qr.b();
		TB_dbg_4.Text = qr.b();
    }

    public void update_1(string value)
    {
        // The call returns at once. Separate pool items may run in any order, so two quick calls
        // can append out of order.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate (object o)
        {
			base.Dispatcher.BeginInvoke(new Action(delegate
			{
                // This runs on the UI thread, so the box can be read and rewritten without
                // cross-thread access errors.
                TextBox tB_dbg_ = TB_dbg_1;
                tB_dbg_.Text = tB_dbg_.Text + value + qr.ar();
            }));
        });
    }
	public void update_2(string value)
	{
		System.Threading.ThreadPool.QueueUserWorkItem(delegate (object o)
		{
			base.Dispatcher.BeginInvoke(new Action(delegate
			{
				TextBox tB_dbg_ = TB_dbg_2;
				tB_dbg_.Text = tB_dbg_.Text + value + qr.ar();
			}));
		});
	}
	public void update_3(string value)
	{
		System.Threading.ThreadPool.QueueUserWorkItem(delegate (object o)
		{
			base.Dispatcher.BeginInvoke(new Action(delegate
			{
				TextBox tB_dbg_ = TB_dbg_3;
				tB_dbg_.Text = tB_dbg_.Text + value + qr.ar();
			}));
		});
	}
	public void update_4(string value)
	{
		System.Threading.ThreadPool.QueueUserWorkItem(delegate (object o)
		{
			base.Dispatcher.BeginInvoke(new Action(delegate
			{
				TextBox tB_dbg_ = TB_dbg_4;
				tB_dbg_.Text = tB_dbg_.Text + value + qr.ar();
			}));
		});
	}
    /// <summary>
    /// This does the same reset as Init, for all four boxes.
    /// </summary>
    private void BTN_clear(object sender, RoutedEventArgs e)
    {
		TB_dbg_1.Text = qr.b();
		TB_dbg_2.Text = qr.b();
		TB_dbg_3.Text = qr.b();
		TB_dbg_4.Text = qr.b();
    }
}
}

/*
 * Replaces the whole content of an ObservableCollection so that bindings see one Reset
 * notification instead of one event per removed and added item. It also provides a self-check that
 * verifies this. Reset writes through the protected Items list, which raises no events. It then
 * announces the change once, in three steps: Count, the indexer, and a collection Reset. SelfCheck
 * attaches a counting handler and runs two replacements, one with 300 items and one empty, to
 * confirm the contract.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace AlveRex.Core;

/// <summary>
/// Коллекция, у которой замена целиком выглядит для привязок одним действием.
///
/// Обычная ObservableCollection при замене содержимого генерирует по событию на
/// каждый удалённый и каждый добавленный элемент.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public BulkObservableCollection()
    {
    }

    public BulkObservableCollection(IEnumerable<T> items) : base(items)
    {
    }

    public void Reset(IEnumerable<T> items)
    {
        // This is the same guard the per-item methods use. It throws if a CollectionChanged
        // handler tries to replace the contents while more than one handler is attached.
        CheckReentrancy();

        // Going through Items instead of this.Clear and this.Add is what suppresses the per-item
        // notifications. Nothing is announced until the three raises below.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the property name WPF uses for the indexer. Without it, bindings to indexed
        // elements would keep showing old values.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Встроенная проверка класса. Заодно пишет в отчёт, если кто-то заменит метод и
    /// тихо вернёт построчные уведомления.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();
        var collection = new BulkObservableCollection<int>(new[] { 1, 2, 3 });

        var events = 0;
        NotifyCollectionChangedAction? last = null;
        collection.CollectionChanged += (_, args) =>
        {
            events++;
            last = args.Action;
        };

        // 300 items replace the 3 initial ones. A per-item implementation would raise 3 removes
        // plus 300 adds, so the check expects exactly one event.
        collection.Reset(Enumerable.Range(0, 300));
        if (events != 1)
        {
            failures.Add($"замена трёхсот элементов дала {events} уведомлений вместо одного");
        }

        if (last != NotifyCollectionChangedAction.Reset)
        {
            failures.Add($"уведомление пришло как {last}, а не Reset");
        }

        if (collection.Count != 300)
        {
            failures.Add($"после замены в списке {collection.Count} элементов вместо 300");
        }

        // Range(0, 300) starts at 0, so a leftover initial element would show up here as 1.
        if (collection.Count > 0 && collection[0] != 0)
        {
            failures.Add("после замены остались старые элементы");
        }

        // An empty source must still clear the list and leave Count at 0.
        collection.Reset(Array.Empty<int>());
        if (collection.Count != 0)
        {
            failures.Add($"после пустой замены осталось {collection.Count} элементов");
        }

        return failures;
    }
}

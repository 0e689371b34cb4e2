// A key with two values: a row of the mission tables (mission type, goal, award).
public class Tuple<T1, T2, T3>
{
    public T1 Key;
    public T2 Value;
    public T3 Value2;

    public Tuple(T1 key, T2 value, T3 value2)
    {
        Key = key;
        Value = value;
        Value2 = value2;
    }
}
